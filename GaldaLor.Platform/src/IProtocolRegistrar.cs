namespace GaldaLor.Platform;

/// <summary>
/// imza:// protokol kaydı.
/// </summary>
public interface IProtocolRegistrar
{
    /// <summary>Protokolün çalışma zamanında kaydedilmesi gerekip gerekmediği.</summary>
    bool NeedsRuntimeRegistration { get; }

    /// <summary>
    /// Register and Unregister are paired; Describe returns text for display only.
    /// </summary>
    void Register();
    void Unregister();
    string Describe();
}

namespace GaldaLor.Platform;

/// <summary>
/// Arka plan süreci otomatik başlatma.
/// </summary>
public interface IAutoStart
{
    /// <summary>Otomatik başlatma bu platformda desteklenmiyorsa <see langword="false"/>.</summary>
    bool IsSupported { get; }
    /// <summary>
    /// Implementations report IsSupported; callers should check it before Enable or Disable.
    /// </summary>
    bool IsEnabled();
    void Enable();
    void Disable();
}

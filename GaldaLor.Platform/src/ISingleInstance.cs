namespace GaldaLor.Platform;

/// <summary>Tek örnek kilidi.</summary>
public interface ISingleInstance
{
    /// <summary>
    /// Kilidi edinmeyi dener. Zaten bir örnek çalışıyorsa <see langword="false"/> döner.
    /// </summary>
    bool TryAcquire();
    /// <summary>
    /// Pairs with a successful TryAcquire.
    /// </summary>
    void Release();
}

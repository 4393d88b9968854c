namespace GaldaLor.Platform.Mac;

/// <summary>
/// Tek örnek kilidi: veri klasöründe <see cref="AppIdentity.ResidentLockName"/> adlı dosya,
/// <see cref="Release"/> çağrılana dek paylaşımsız açık tutulur.
/// </summary>
public sealed class MacSingleInstance : ISingleInstance
{
    private readonly string _lockPath;
    private FileStream? _lock;

    public MacSingleInstance(string directory) => _lockPath = Path.Combine(directory, AppIdentity.ResidentLockName + ".lock");

    public bool TryAcquire()
    {
        if (_lock is not null) return true;
        Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
        try
        {
            _lock = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Kilit başka bir örnekte.
            return false;
        }
    }

    public void Release()
    {
        _lock?.Dispose();
        _lock = null;
    }
}

namespace GaldaLor.Platform.Mac;

/// <summary>
/// Gizli değerler macOS Anahtar Zinciri'nde (servis <see cref="AppIdentity.BundleId"/>, hesap =
/// değerin adı) <c>/usr/bin/security</c> ile saklanır; baytlar onaltılık metin olarak taşınır.
/// </summary>
public sealed class MacKeychainSecretStore : ISecretStore
{
    private const string Security = "/usr/bin/security";

    public bool Has(string name) => Find(name, reveal: false).ExitCode == 0;

    public void Save(string name, byte[] secret)
    {
        var (exitCode, _) = MacTool.Run(Security, "add-generic-password", "-U",
            "-s", AppIdentity.BundleId, "-a", name, "-w", Convert.ToHexString(secret));
        if (exitCode != 0)
            throw new InvalidOperationException($"Anahtar Zinciri'ne yazılamadı ({name}, çıkış kodu {exitCode}).");
    }

    public byte[]? TryLoad(string name)
    {
        var (exitCode, output) = Find(name, reveal: true);
        return exitCode == 0 ? Convert.FromHexString(output.Trim()) : null;
    }

    /// <summary>Kayıt yoksa da sessizce döner.</summary>
    public void Clear(string name)
        => MacTool.Run(Security, "delete-generic-password", "-s", AppIdentity.BundleId, "-a", name);

    private static (int ExitCode, string Output) Find(string name, bool reveal)
        => reveal
            ? MacTool.Run(Security, "find-generic-password", "-s", AppIdentity.BundleId, "-a", name, "-w")
            : MacTool.Run(Security, "find-generic-password", "-s", AppIdentity.BundleId, "-a", name);
}

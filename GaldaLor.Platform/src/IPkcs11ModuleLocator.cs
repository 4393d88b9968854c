namespace GaldaLor.Platform;

/// <summary>
/// Kullanılacak PKCS#11 modülünü bulur.
/// </summary>
public interface IPkcs11ModuleLocator
{
    /// <summary>Mevcut PKCS#11 modülü adaylarının mutlak yollarını, önceliğe göre sıralı döner.</summary>
    IReadOnlyList<string> FindModules(Action<string>? log = null);

    /// <summary>
    /// Bulunan en uygun modülü Core'a bildirir; elle verilmiş yol her zaman kazanır.
    /// <paramref name="probe"/> varsa aday modüller sırayla denenir ve kartı <em>ilk</em>
    /// gören modül seçilir.
    /// </summary>
    void Apply(Action<string>? log = null, Func<string, bool>? probe = null);
}

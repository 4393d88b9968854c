using System.Security.Cryptography;

namespace GaldaLor.Core.Signing;

/// <summary>
/// Akıllı kart PIN'i doğrulanamadığında fırlatılır. <see cref="CryptographicException"/>'dan
/// türer; PIN'in yanlış mı yoksa kullanılamaz mı olduğu ayrıca belirtilir.
/// </summary>
public sealed class SmartCardPinException : CryptographicException
{
    /// <summary><c>CKR_PIN_INCORRECT</c> — PIN yanlış, tekrar denenebilir.</summary>
    public bool Incorrect { get; }

    /// <summary><c>CKR_PIN_LOCKED</c> / <c>CKR_PIN_EXPIRED</c> — PIN bloke ya da süresi dolmuş; deneme yaptırmayın.</summary>
    public bool Locked { get; }

    /// <summary>
    /// Incorrect and Locked are set independently; both false means a login failure that is neither
    /// a wrong nor an unusable PIN.
    /// </summary>
    public SmartCardPinException(string message, bool incorrect, bool locked, Exception? inner = null)
        : base(message, inner)
    {
        Incorrect = incorrect;
        Locked = locked;
    }
}

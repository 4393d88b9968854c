/*
 * Builds the identity value sent with a timestamp request and reads the hashed message out of an
 * RFC 3161 TimeStampReq. The request hash is AES-256-CBC encrypted under a PBKDF2-SHA256 key
 * derived from the password. The customer number, salt, iteration count, IV and ciphertext are
 * then DER-encoded and returned as lowercase hex.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace GaldaLor.Core.Tsa;

public static class KamuSmIdentity
{
    private const int SaltSize = 8;
    private const int IvSize = 16;
    private const int KeySize = 32;
    public const int DefaultIterations = 100;

    public static string CreateIdentity(BigInteger customerNo, string password, byte[] hashValue,
        int iterations = DefaultIterations, byte[]? salt = null, byte[]? iv = null)
    {
        // A fresh random salt and IV are generated per call unless supplied; supplied values must
        // be exactly 8 and 16 bytes.
        salt ??= RandomNumberGenerator.GetBytes(SaltSize);
        iv ??= RandomNumberGenerator.GetBytes(IvSize);

        if (salt.Length != SaltSize) throw new ArgumentException($"salt {SaltSize} bayt olmalı.", nameof(salt));
        if (iv.Length != IvSize) throw new ArgumentException($"iv {IvSize} bayt olmalı.", nameof(iv));

        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeySize);

        byte[] encrypted;
        using (var aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            using var enc = aes.CreateEncryptor();
            // PKCS7 padding always adds at least one block, so a 32-byte SHA-256 hash encrypts to
            // 48 bytes.
            encrypted = enc.TransformFinalBlock(hashValue, 0, hashValue.Length);
        }

        // Field order in the SEQUENCE is customer number, salt, iterations, IV, ciphertext.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(customerNo);
            writer.WriteOctetString(salt);
            writer.WriteInteger(iterations);
            writer.WriteOctetString(iv);
            writer.WriteOctetString(encrypted);
        }

        return Convert.ToHexString(writer.Encode()).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the version, then messageImprint's algorithm identifier, and returns its
    /// hashedMessage; the remaining request fields are not read.
    /// </summary>
    public static byte[] ExtractHashedMessage(byte[] timeStampReq)
    {
        var outer = new AsnReader(timeStampReq, AsnEncodingRules.DER).ReadSequence();
        outer.ReadInteger();
        var messageImprint = outer.ReadSequence();
        messageImprint.ReadSequence();
        return messageImprint.ReadOctetString();
    }
}

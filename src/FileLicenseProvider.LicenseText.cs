using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A licence text is the DES-encrypted, encoded bytes of its payload (the key index as four bytes,
/// then the licence name) followed by the payload's signature made with the parameters' private
/// key. The DES key and IV come from the parameters' public key.
/// </summary>
internal partial class FileLicenseProvider
{
    /// <summary>
    /// The licence of a text, checked against the loaded parameters' public key; null when no
    /// parameters are loaded or anything does not hold. With keyOnly only the licence name is given,
    /// through key.
    /// </summary>
    private LicenseDetails2 TryCreateLicense(string licenseText, LicenseUsageMode usageMode, bool keyOnly, ref string key)
    {
        var parameters = _currentLicense;
        if (parameters == null || string.IsNullOrWhiteSpace(licenseText))
        {
            return null;
        }

        try
        {
            UseCipherOf(parameters);
            var data = DecryptFromString(licenseText.Trim(), parameters.Frequency);
            var signatureLength = parameters.SigningKey.KeySize / 8;
            if (data.Length <= signatureLength + sizeof(int))
            {
                return null;
            }

            var payload = data[..^signatureLength];
            if (!parameters.SigningKey.VerifyData(payload, data[^signatureLength..], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            key = Encoding.UTF8.GetString(payload, sizeof(int), payload.Length - sizeof(int));
            return keyOnly ? null : new LicenseDetails2(licenseText, BitConverter.ToInt32(payload, 0), key);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private LicenseDetails2 TryCreateLicense(string licenseText, LicenseContext context, Type type)
    {
        string key = null;

        return TryCreateLicense(licenseText, context.UsageMode, false, ref key);
    }

    private static byte[] DeriveKeyBytes(string summary, int level) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(summary))[..level];

    /// <summary>
    /// Refuses key bytes that the parameters' EncryptedKey was not made from (a wrong password);
    /// signing needs the parameters' private key.
    /// </summary>
    protected virtual string SignLicense(EmailReportSettings settings, byte[] keyBytes, byte[] entity, int keyIndex)
    {
        if (!settings.SigningKey.VerifyData(FixupKeyBytes(keyBytes), settings.EncryptedKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new InvalidOperationException("The password does not match the licence parameters.");
        }

        var payload = BitConverter.GetBytes(keyIndex).Concat(entity).ToArray();
        UseCipherOf(settings);

        return EncryptToString(payload.Concat(LicenseUtilities.xan(settings.SigningKey, payload)).ToArray(), settings.Frequency);
    }

    private static void UseCipherOf(EmailReportSettings settings)
    {
        var digest = SHA256.HashData(settings.SigningKey.ExportParameters(false).Modulus);
        _desKey = digest[..8];
        _desIv = digest[8..16];
    }

    /// <summary>
    /// Base-32 text in the KeyAlphabet, five bits a character; the last character is zero-padded.
    /// </summary>
    internal static string ToBase32(byte[] data)
    {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var value in data)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                text.Append(KeyAlphabet[(buffer >> bits) & 31]);
            }
            buffer &= (1 << bits) - 1;
        }

        if (bits > 0)
        {
            text.Append(KeyAlphabet[(buffer << (5 - bits)) & 31]);
        }

        return text.ToString();
    }

    /// <summary>
    /// Case-insensitive; a character outside the KeyAlphabet throws FormatException.
    /// </summary>
    internal static byte[] FromBase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var character in text.ToUpperInvariant())
        {
            var value = KeyAlphabet.IndexOf(character);
            if (value < 0)
            {
                throw new FormatException($"Character '{character}' is invalid in a licence.");
            }

            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }

        return bytes.ToArray();
    }
}

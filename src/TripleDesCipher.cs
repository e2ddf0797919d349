/*
 * Encrypts and decrypts strings with Triple DES, using a key and IV that must be supplied first.
 * CryptoKeyInitializer reads text from LocalizedText, turns each character into one byte and hands
 * the result to TripleDesCipher; it also passes Base64-decoded text to AssemblyLoader. Encrypt
 * turns UTF-8 text into Base64 ciphertext, and Decrypt reverses it. Both throw
 * InvalidOperationException until SetKey and SetIv have both run.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class CryptoKeyInitializer
{
    internal static void ApplyKey()
    {
        string key = LocalizedText.ywn(35055);
        // The cast keeps only each character's low byte, so a character above 255 loses its high
        // bits.
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        AssemblyLoader.Initialize(Convert.FromBase64String(LocalizedText.ywn(35016)));
    }

    internal static void ApplyIv()
    {
        string iv = LocalizedText.ywn(34869);
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        AssemblyLoader.InitializeIv(Convert.FromBase64String(LocalizedText.ywn(34878)));
    }
}

internal static class TripleDesCipher
{
    internal static void SetKey(byte[] key)
    {
        // The key is held in a closure, so a later call replaces the key that subsequent Encrypt
        // and Decrypt calls use.
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    internal static string Encrypt(string inputString)
    {
        EnsureInitialized();

        var tDesCryptoProvider = TripleDES.Create();

        try
        {
            var encryptor = tDesCryptoProvider.CreateEncryptor(_getKey!(), _getIv!());

            try
            {
                var bytes = Encoding.UTF8.GetBytes(inputString);
                // TransformFinalBlock pads and encrypts the whole input in one step, so an empty
                // string still produces one padded block.
                byte[]? encryptedBytes = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                return Convert.ToBase64String(encryptedBytes);
            }
            finally
            {
                encryptor.Dispose();
            }
        }
        finally
        {
            tDesCryptoProvider?.Dispose();
        }
    }

    internal static string Decrypt(string inputString)
    {
        EnsureInitialized();

        var tDesCryptoProvider = TripleDES.Create();

        try
        {
            var decryptor = tDesCryptoProvider.CreateDecryptor(_getKey!(), _getIv!());

            try
            {
                // Invalid Base64, or ciphertext that fails the padding check, throws here; the
                // finally blocks still dispose both objects.
                var bytes = Convert.FromBase64String(inputString);
                byte[]? decryptedBytes = decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            finally
            {
                decryptor.Dispose();
            }
        }
        finally
        {
            tDesCryptoProvider?.Dispose();
        }
    }

    private static void EnsureInitialized()
    {
        if (_getKey is null || _getIv is null)
        {
            throw new InvalidOperationException(LocalizedText.ywn(34839));
        }
    }

    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getIv;
}

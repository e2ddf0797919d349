using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

/// <summary>
/// Both Initialize and InitializeIv must run before any encrypt or decrypt
/// call, or those calls throw.
/// </summary>
internal static class AssemblyLoader
{
	private static Func<byte[]> _aesKeyProvider;
	private static Func<byte[]> _aesIVProvider;

	internal static void Initialize(byte[] aesKey)
	{
		_aesKeyProvider = () => aesKey;
	}

	internal static void InitializeIv(byte[] aesIV)
	{
		_aesIVProvider = () => aesIV;
	}

	public static byte[] EncryptBytes(XElement xmlElement)
	{
		byte[] encrypted;

		if (_aesKeyProvider == null || _aesIVProvider == null) {
			throw new InvalidOperationException("Aes key/IV have not been initialized");
		}

		using (var aes = Aes.Create())
		using (var encryptor = aes.CreateEncryptor(_aesKeyProvider(), _aesIVProvider()))
		using (var stream = new MemoryStream())
		using (var cStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
		{
			xmlElement.Save(cStream);
			// Without the final flush the last partial block would be missing from the output.
			cStream.FlushFinalBlock(); // this adds padding to make sure fully utilized blocks, so that write is no longer incomplete

			stream.Position = 0;

			encrypted = stream.ToArray();
		}
		return encrypted;
	}

	public static XElement DecryptBytes(byte[] encrypted)
	{
		XElement xmlElement = default;

		if (_aesKeyProvider == null || _aesIVProvider == null)
		{
			throw new InvalidOperationException("Aes key/IV have not been initialized");
		}

		using(var aes = Aes.Create())
		using (var decryptor = aes.CreateDecryptor(_aesKeyProvider(), _aesIVProvider()))
		using (var stream = new MemoryStream())
		using (var cStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write))
		{
			cStream.Write(encrypted);
			// A wrong key or corrupted data usually fails here on padding, and the caller turns
			// that into deletion.
			cStream.FlushFinalBlock();

			// The output is rewound before XElement.Load reads it.
			stream.Position = 0;

			xmlElement = XElement.Load(stream);
		}

		return xmlElement;
	}
}

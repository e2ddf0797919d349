using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Helpers of FileLicenseProvider and its parameters (EmailReportSettings).
/// </summary>
internal static class LicenseUtilities
{
    /// <summary>
    /// The settings whose data folder holds the licence folder; the container sets them.
    /// </summary>
    internal static GlobalAppSettings AppSettings { get; set; }

    /// <summary>
    /// When true, licence file errors are written to the application log instead of thrown.
    /// </summary>
    internal static bool zco { get; set; }

    /// <summary>
    /// A new RSA key, made at run time.
    /// </summary>
    internal static RSACryptoServiceProvider GenerateKey() => new RSACryptoServiceProvider();

    /// <summary>
    /// Fills the key from the RSAKeyValue XML inside the named element.
    /// </summary>
    internal static void ReadKey(RSACryptoServiceProvider key, XmlReader reader, string elementName)
    {
        reader.ReadStartElement(elementName);
        reader.MoveToContent();
        key.FromXmlString(reader.ReadOuterXml());
        reader.ReadEndElement();
    }

    /// <summary>
    /// Writes the key as RSAKeyValue XML inside the named element; the private part only with
    /// secrets.
    /// </summary>
    internal static void WriteKey(RSACryptoServiceProvider key, XmlWriter writer, string elementName, bool includeSecrets)
    {
        writer.WriteStartElement(elementName);
        writer.WriteRaw(key.ToXmlString(includeSecrets));
        writer.WriteEndElement();
    }

    internal static byte[] ReadByteArray(XmlReader reader, string elementName) =>
        Convert.FromBase64String(reader.ReadElementString(elementName));

    internal static string xak(byte[] data, LicenseEncoding encoding) =>
        encoding == LicenseEncoding.Base64 ? Convert.ToBase64String(data) : FileLicenseProvider.ToBase32(data);

    internal static byte[] xal(string text, LicenseEncoding encoding) =>
        encoding == LicenseEncoding.Base64 ? Convert.FromBase64String(text) : FileLicenseProvider.FromBase32(text);

    /// <summary>
    /// The signing key's SHA-256 PKCS #1 signature of the data.
    /// </summary>
    internal static byte[] xan(RSACryptoServiceProvider signingKey, byte[] data) =>
        signingKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    /// <summary>
    /// The byte count of the whole DES blocks that hold the given number of bytes.
    /// </summary>
    internal static int xaz(int byteCount) => (byteCount + 7) / 8 * 8;

    internal static void xaw(string path) => File.Delete(path);

    /// <summary>
    /// The licence folder, under the data folder.
    /// </summary>
    internal static string xay(LicenseContext context, Type type) => Path.Combine(AppSettings.GetSnapshot().DataDir(), "Licenses");

    internal static void xax(string header, string error) => ApplicationLog.Writer?.Write(LogLevel.Error, header, error);

    /// <summary>
    /// The licence key saved in the assembly's licence resources.
    /// </summary>
    internal static string xav(Assembly assembly, Type type) => LicenseManager.CurrentContext.GetSavedLicenseKey(type, assembly);

    /// <summary>
    /// The short code of a licence name: its SHA-256 reduced to at most three base-36 digits,
    /// without leading zeros.
    /// </summary>
    internal static string wzz(string licenseName)
    {
        const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var value = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(licenseName.Trim().ToUpperInvariant()))) % (36 * 36 * 36);
        var code = "";
        for (; value > 0; value /= 36)
        {
            code = digits[(int)(value % 36)] + code;
        }

        return code;
    }
}

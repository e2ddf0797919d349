/*
 * Returns Base64 text of the MD5 digest of a key's UTF-8 bytes, using one MD5 instance shared by
 * every call.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    public static string GenerateHash(string licenseKey) =>
        Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));

    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
}

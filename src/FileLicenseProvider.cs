using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

/// <summary>
/// Manages licenses whose keys are kept in files and validates them.
/// </summary>
internal partial class FileLicenseProvider : System.ComponentModel.LicenseProvider
{
    private readonly ILogger _logger;
    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// The key and IV are shared by every instance and read at each encrypt or decrypt call. DES
    /// needs 8 bytes for each, and assigning another length throws.
    /// </summary>
    private static byte[] _desKey;
    private static byte[] _desIv;
    /// <summary>
    /// Static, so every provider instance and every caller share one settings object, and the last
    /// load wins.
    /// </summary>
    private static EmailReportSettings _currentLicense;

    public FileLicenseProvider(ILoggerFactory logger)
    {
        _logger = logger.CreateLogger(LocalizedText.ywn(35624));
    }

    public static void InitializeLicenseState(string settingsXml)
    {
        var settings = new EmailReportSettings();

        settings.LoadFromXml(settingsXml);

        // Assigned last, so if LoadFromXml throws, the previous settings stay current.
        _currentLicense = settings;
    }

    /// <summary>
    /// Can also be set directly. Null is allowed and makes LogLicenseMessage fall back to the
    /// default product name.
    /// </summary>
    public static EmailReportSettings CurrentLicense
    {
        get
        {
            return _currentLicense;
        }
        set
        {
            _currentLicense = value;
        }
    }

    #region override methods

    /// <summary>
    /// Generate a signed license key for entity
    /// </summary>
    /// <param name="settings">the settings holding the key data</param>
    /// <param name="entity">the entity to make the license string for</param>
    /// <param name="keyIndex">the index of the key being used</param>
    /// <returns>the license key</returns>
    public virtual string GenerateKey(EmailReportSettings settings, string entity, int keyIndex)
    {
        // Validate params
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }
        // Summary feeds the key derivation, so no key can be generated without it.
        if (settings.Summary == null)
        {
            throw new InvalidOperationException(LocalizedText.ywn(35989));
        }

        // Null entities are treated as empty string keys
        if (entity == null)
        {
            // UTF-8 of an empty string is zero bytes, so null and "" produce the same key.
            entity = "";
        }

        // These bytes go to SignLicense as derived, without the FixupKeyBytes padding that
        // ProtectLicense applies.
        var keyBytes = DeriveKeyBytes(settings.Summary, settings.Level);

        var bytesEntity = System.Text.Encoding.UTF8.GetBytes(entity);

        return SignLicense(settings, keyBytes, bytesEntity, keyIndex);
    }

    /// <summary>
    /// Resolve the key stored in a license
    /// </summary>
    /// <param name="licenseText">the license in encrypted and encoded form</param>
    /// <returns>a license key</returns>
    public virtual string ResolveLicenseKey(string licenseText)
    {
        // Scratch variable
        string key = null;

        // The returned license object is ignored. Only the key written back through the ref
        // argument is used, and it stays null if TryCreateLicense leaves it unset.
        TryCreateLicense(licenseText, LicenseUsageMode.Designtime, true, ref key);

        return key;
    }

    /// <summary>
    /// Store a key in the input license context
    /// </summary>
    /// <param name="type">the type for which a license key is asked</param>
    /// <param name="license">the license info</param>
    public virtual void SaveLicense(Type type, LicenseDetails2 license)
    {
        // Validate input
        if (license == null)
        {
            throw new ArgumentNullException(nameof(license));
        }

        // Build the expected file name
        var fileLocation = GetLicenseFilePath(System.ComponentModel.LicenseManager.CurrentContext, type);

        // Save the key
        WriteLicenseFile(fileLocation, license.LicenseKey);
    }

    /// <summary>
    /// Try to get a license for a type from the input key and store it
    /// </summary>
    /// <param name="type">the type to check against for the right to run</param>
    /// <param name="licenseText">the license key</param>
    /// <returns>the license, may be null</returns>
    public virtual LicenseDetails2 LoadLicense(Type type, string licenseText)
    {
        // Only a license that parses is written to disk. An unparsable key leaves any existing
        // file untouched and returns null.
        var license = ParseLicense(licenseText);

        if (license != null)
        {
            SaveLicense(type, license);
        }

        return license;
    }

    /// <summary>
    /// Store a key in the given file of the data folder
    /// </summary>
    /// <param name="fileName">the license file name</param>
    /// <param name="license">the license info</param>
    public virtual void SaveLicenseToFile(string fileName, LicenseDetails2 license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(nameof(license));
        }

        var dataFolderLocation = GetLicenseStoragePath(System.ComponentModel.LicenseManager.CurrentContext, null);
        var fileLocation = Path.Combine(dataFolderLocation, fileName);

        WriteLicenseFile(fileLocation, license.LicenseKey);
    }

    /// <summary>
    /// Try to get a license from the input key and store it in the given file
    /// </summary>
    /// <param name="fileName">the license file name</param>
    /// <param name="licenseText">the license key</param>
    public virtual LicenseDetails2 LoadLicenseToFile(string fileName, string licenseText)
    {
        var license = ParseLicense(licenseText);

        if (license != null)
        {
            SaveLicenseToFile(fileName, license);
        }

        return license;
    }

    /// <summary>
    /// Delete the license file for a type
    /// </summary>
    /// <param name="type">the type using the license</param>
    public virtual void DeleteLicense(Type type)
    {
        var fileLocation = GetLicenseFilePath(System.ComponentModel.LicenseManager.CurrentContext, type);

        LicenseUtilities.xaw(fileLocation);
    }

    /// <summary>
    /// Delete the given license file of the data folder
    /// </summary>
    /// <param name="fileName">the license file name</param>
    public virtual void DeleteLicenseFile(string fileName)
    {
        var dataFolderLocation = GetLicenseStoragePath(System.ComponentModel.LicenseManager.CurrentContext, null);
        var fileLocation = Path.Combine(dataFolderLocation, fileName);

        LicenseUtilities.xaw(fileLocation);
    }

    /// <summary>
    /// Create a license from the input key
    /// </summary>
    /// <param name="licenseText">the license key</param>
    /// <returns>the license, may be null</returns>
    public LicenseDetails2 ParseLicense(string licenseText)
    {
        string key = null;

        // The usage mode comes from the current LicenseManager context, not from the caller.
        return TryCreateLicense(licenseText, System.ComponentModel.LicenseManager.CurrentContext.UsageMode, false, ref key);
    }

    public LicenseDetails2 ReloadLicense(string settingsXml, string licenseText)
    {
        // This replaces the shared settings for every caller, not just for this parse.
        InitializeLicenseState(settingsXml);

        return ParseLicense(licenseText);
    }

    /// <summary>
    /// Read a license from the given file of the data folder
    /// </summary>
    /// <param name="fileName">the license file name</param>
    /// <returns>the license, may be null</returns>
    public virtual LicenseDetails2 GetLicense(string fileName)
    {
        var dataFolderLocation = GetLicenseStoragePath(System.ComponentModel.LicenseManager.CurrentContext, null);
        var fileLocation = Path.Combine(dataFolderLocation, fileName);
        // A missing file gives a null key, which is passed to ParseLicense as is.
        var key = ReadLicenseFile(fileLocation);

        return ParseLicense(key);
    }

    public LicenseDetails2 ReloadLicenseFromDisk(string settingsXml, string fileName)
    {
        InitializeLicenseState(settingsXml);

        return GetLicense(fileName);
    }

    /// <summary>
    /// Validates that a caller has a valid license for the type.  If this
    /// is not possible, then according to the requireLicense flag it will either
    /// throw a LicenseException or it will return null indicating that the
    /// license info wasn't resident on the machine
    /// </summary>
    /// <param name="context">The license context for this environment</param>
    /// <param name="type">the type to check against for the right to run</param>
    /// <param name="instance">the instance being accessed right now</param>
    /// <param name="requireLicense">true if the implementor requires a valid license</param>
    /// <returns>a license object, possibly null</returns>
    public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool requireLicense)
    {
        // Initialize an empty license
        LicenseDetails2 license = null;

        // Check if this is in DesignTime or not
        if (context.UsageMode != LicenseUsageMode.Designtime)
        {
            // Any failure reading or using the saved key is swallowed so the license-file lookup
            // below still runs. At design time this step is skipped and only the file is
            // consulted.
            try
            {
                // Get the key
                var savedLicenseKey = context.GetSavedLicenseKey(type, null);

                // Use the key
                license = TryCreateLicense(savedLicenseKey, context, type);
            }
            catch
            {
            }
        }

        // Check if we still need a key
        if (license == null)
        {
            // Get the license key saved in the license file
            var fileLicenseKey = ReadLicenseFile(GetLicenseFilePath(context, type));

            // Use the key
            license = TryCreateLicense(fileLicenseKey, context, type);
        }

        // With requireLicense false, a missing license returns null instead of throwing.
        if (license == null & requireLicense)
        {
            throw new LicenseException(type, instance, LocalizedText.ywn(35965));
        }

        // Return the created license
        return license;
    }

    /// <summary>
    /// Validates that a caller has a valid license for the type saved in the assembly
    /// </summary>
    /// <param name="context">The license context for this environment</param>
    /// <param name="assembly">type assembly</param>
    /// <param name="type">the type to check against for the right to run</param>
    /// <returns>a license object, possibly null</returns>
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseDetails2 GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        // Without an assembly there is no embedded key, so this returns null rather than throwing.
        if (assembly == null)
        {
            return null;
        }

        var key = LicenseUtilities.xav(assembly, type);

        return TryCreateLicense(key, context, type);
    }
    #endregion
    #region Protected virtual methods

    /// <summary>
    /// DES encrypt the input bytes and then encode them into
    /// a form that can be passed around
    /// </summary>
    /// <param name="data">bytes to encrypt</param>
    /// <param name="encoding">the encoding of the result</param>
    /// <returns>an encrypted, encoded string</returns>
    protected internal virtual string EncryptToString(byte[] data, LicenseEncoding encoding)
    {
        // Create the crypto provider
        var des1 = DES.Create();

        des1.Key = _desKey;
        des1.IV = _desIv;

        // DES defaults to PKCS7 padding, so the output is the data length rounded up to the next
        // multiple of 8. For example, 13 bytes become 16 and 16 bytes become 24.
        var encrypted = des1.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);

        return LicenseUtilities.xak(encrypted, encoding);
    }

    /// <summary>
    /// DES decrypt from an encrypted, encoded string
    /// </summary>
    /// <param name="key">the encrypted, encoded string</param>
    /// <param name="encoding">the encoding of the string</param>
    /// <returns>the decrypted bytes</returns>
    protected internal virtual byte[] DecryptFromString(string key, LicenseEncoding encoding)
    {
        byte[] bytes = LicenseUtilities.xal(key, encoding);

        var des1 = DES.Create();

        des1.Key = _desKey;
        des1.IV = _desIv;

        // Throws a CryptographicException when the bytes were not produced with the same key, IV
        // and padding.
        return des1.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length);
    }
    #endregion
    #region utility methods

    /// <summary>
    /// Zero-pad a key that is too short
    /// </summary>
    /// <param name="key">a key for this provider</param>
    /// <returns>a fixed up key</returns>
    private static byte[] FixupKeyBytes(byte[] key)
    {
        // Zero-pad the upper bytes if the converted key is too short
        if (key.Length == StateMaskHelper.ywt(7))
        {
            // Copies the short key into the start of a new zeroed buffer and leaves the input
            // array unchanged. Keys of any other length are returned as the same array instance.
            var correctKey = new byte[LicenseUtilities.xaz(StateMaskHelper.ywt(16))];

            Array.Copy(key, 0, correctKey, 0, key.Length);

            return correctKey;
        }

        // Return the same key
        return key;
    }

    /// <summary>
    /// Fill in the encrypted key and the hash of the settings
    /// </summary>
    /// <param name="settings">the settings holding the key data</param>
    internal static void ProtectLicense(EmailReportSettings settings)
    {
        // Padded here, so both the IV and the encryption below see the fixed-up length.
        var keyBytes = FixupKeyBytes(DeriveKeyBytes(settings.Summary, settings.Level));

        settings.EncryptedKey = LicenseUtilities.xan(settings.SigningKey, keyBytes);

        // The IV is built from the leading bytes of the padded key, and the rest of it stays zero.
        var iv = new byte[LicenseUtilities.xaz(StateMaskHelper.ywt(16))];

        Array.Copy(keyBytes, 0, iv, 0, StateMaskHelper.ywt(7));

        var des1 = DES.Create();

        des1.Key = _desKey;
        des1.IV = iv;

        var encrypted = des1.CreateEncryptor().TransformFinalBlock(keyBytes, 0, keyBytes.Length);

        // Only the first settings.Level bytes of the ciphertext feed the hash. Level must not
        // exceed the ciphertext length, or Array.Copy throws.
        var hashSource = new byte[LicenseUtilities.xaz(settings.Level)];

        Array.Copy(encrypted, 0, hashSource, 0, settings.Level);

        // A short hash source is widened the same way as a short key.
        hashSource = FixupKeyBytes(hashSource);

        settings.Hash = LicenseUtilities.xan(settings.SigningKey, hashSource);
    }
    #endregion
    #region Internal methods

    /// <summary>
    /// Read a key from the specified location
    /// </summary>
    /// <param name="keyLoc">the location of the key on disk</param>
    /// <returns>a string with the key or null if the file didn't exist</returns>
    protected virtual string ReadLicenseFile(string keyLoc)
    {
        // Empty return string
        string str = null;

        try
        {
            // Check if the file exists
            if (File.Exists(keyLoc))
            {
                // Load the file
                System.IO.Stream       inputStream  = new System.IO.FileStream(keyLoc, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                // Only the first line is read, and anything after it is ignored.
                System.IO.StreamReader inputStream2 = new System.IO.StreamReader(inputStream);

                // Read the file
                str = inputStream2.ReadLine();
                inputStream2.Close();
            }
        }
        catch (Exception ex)
        {
            // When LicenseUtilities.zco is false, read errors propagate. Otherwise they are logged
            // and null is returned.
            if (LicenseUtilities.zco == false)
            {
                throw;
            }

            var str2 = string.Format(LicenseMessages.ReadFailedFormat, ex.Message, keyLoc);
            LogLicenseMessage(LicenseMessages.ReadFailedLogFormat, str2);
        }

        // Return the key
        return str;
    }

    /// <summary>
    /// Store a key to the specified location.
    /// </summary>
    /// <param name="keyLoc">the location of the key on disk</param>
    /// <param name="keyValue">the license key value</param>
    protected virtual void WriteLicenseFile(string keyLoc, string keyValue)
    {
        try
        {
            // Make sure the directory exists
            var dirName = Path.GetDirectoryName(keyLoc);

            // GetDirectoryName gives null or empty for a bare or root path. CreateDirectory then
            // throws, and the catch below handles it.
            if (Directory.Exists(dirName) == false)
            {
                Directory.CreateDirectory(dirName);
            }

            // Stream to write the file
            var fileStream = new FileStream(keyLoc, FileMode.Create, FileAccess.Write, FileShare.None);
            // FileMode.Create truncates an existing file, so the old key is replaced rather than
            // appended. The trailing newline is stripped again by ReadLine when the file is read.
            var outFile    = new StreamWriter(fileStream);

            outFile.WriteLine(keyValue);
            outFile.Close();
        }
        catch (Exception ex)
        {
            // Same rule as reading: errors propagate unless LicenseUtilities.zco is true.
            if (LicenseUtilities.zco == false)
            {
                throw;
            }

            var str = string.Format(LicenseMessages.WriteFailedFormat, ex.Message, keyLoc);
            LogLicenseMessage(LicenseMessages.WriteFailedLogFormat, str);
        }
    }

    /// <summary>
    /// Get the location of the data folder where we store our key
    /// </summary>
    /// <param name="context">the license context</param>
    /// <param name="type">the type using the license</param>
    /// <returns>the data folder location</returns>
    protected virtual string GetLicenseStoragePath(LicenseContext context, Type type)
    {
        return LicenseUtilities.xay(context, type);
    }

    /// <summary>
    /// Get the location of the license file
    /// </summary>
    /// <param name="context">the license context</param>
    /// <param name="type">the type using the license</param>
    /// <returns>the license file's location</returns>
    protected virtual string GetLicenseFilePath(LicenseContext context, Type type)
    {
        var dataFolderLocation = GetLicenseStoragePath(context, type);

        // The file name uses type.FullName, so type must not be null.
        return string.Format(LocalizedText.ywn(36589), dataFolderLocation, type.FullName);
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Report a license error message
    /// </summary>
    /// <param name="header">the header of error message</param>
    /// <param name="error">the error message</param>
    protected virtual void LogLicenseMessage(string header, string error)
    {
        // Falls back to the default name when no settings are loaded.
        var productName = _currentLicense != null ? _currentLicense.Title : LicenseMessages.DefaultProductName;

        LicenseUtilities.xax(string.Format(header, productName), error);
    }

    #endregion
}

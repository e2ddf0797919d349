/*
 * Holds one account's settings together with an RSA key and two encrypted byte arrays, and
 * round-trips them through an `EasConfigurationData` XML element. `ToXml` and `LoadFromXml` wrap
 * `WriteFields` and `ReadFields`. Changing `Summary` clears both encrypted arrays and creates a
 * new key, while changing `Level` clears only the arrays. When either array is null, its getter
 * calls `FileLicenseProvider.ProtectLicense(this)` before returning the field.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

internal class EmailReportSettings
{
    private string mAccountName;
    private string mDomain;
    private int mSyncInterval;
    private bool mSystemWide;
    private LicenseEncoding mWriteBackType;
    private bool mValidateServerCertificate;

    private RSACryptoServiceProvider m_key;
    private byte[] mLoginEncrypted;
    private byte[] mPasswordEncrypted;

    /// <summary>
    /// These defaults match the values `WriteFields` leaves out, so an element written without them
    /// reads back the same.
    /// </summary>
    public EmailReportSettings()
    {
        mSyncInterval = 7;
        mValidateServerCertificate = true;
        m_key = LicenseUtilities.GenerateKey();
    }

    public string Title { get => mAccountName; set => mAccountName = value; }
    public string Summary
    {
        get => mDomain;
        set
        {
            if (value != mDomain)
            {
                // Assigning the same domain keeps the arrays and key, and only a different value
                // resets them.
                mDomain = value; mLoginEncrypted = null; mPasswordEncrypted = null; m_key = LicenseUtilities.GenerateKey();
            }
        }
    }
    public int Level
    {
        get => mSyncInterval;
        set
        {
            // The range is checked before the equality test, so 5 throws even though nothing would
            // change, and 14 is stored and clears both arrays.
            if (value < 7 || value > 28) { throw new ArgumentOutOfRangeException("value", "SyncInterval must be between 7 and 28 inclusive."); }

            if (value != mSyncInterval)
            {
                mSyncInterval = value; mLoginEncrypted = null; mPasswordEncrypted = null;
            }
        }
    }
    public LicenseEncoding Frequency { get => mWriteBackType; set => mWriteBackType = value; }
    public bool IsEnabled { get => mSystemWide; set => mSystemWide = value; }
    public bool IsDefault { get => mValidateServerCertificate; set => mValidateServerCertificate = value; }
    
    public int StateCode
    {
        get
        {
            // Maps `true` to 141 and `false` to 140.
            return mValidateServerCertificate ? 141 : 140;
        }
    }

    internal RSACryptoServiceProvider SigningKey { get => m_key; }
    internal byte[] EncryptedKey
    {
        get
        {
            // The getter fills the array on first read, so callers and `WriteFields` see a value
            // after a reset.
            if (mLoginEncrypted == null) { FileLicenseProvider.ProtectLicense(this); }
            return mLoginEncrypted;
        }
        set => mLoginEncrypted = value;
    }
    internal byte[] Hash
    {
        get
        {
            if (mPasswordEncrypted == null) { FileLicenseProvider.ProtectLicense(this); }
            return mPasswordEncrypted;
        }
        set => mPasswordEncrypted = value;
    }

    public virtual void LoadFromXml(string xml) 
    {
        // This constructor parses `xml` as document text rather than as a location, and `Prohibit`
        // makes any DTD raise an exception.
        using (System.Xml.XmlReader configReader = new System.Xml.XmlTextReader(xml, System.Xml.XmlNodeType.Document, null) { DtdProcessing = DtdProcessing.Prohibit })
        {
            ReadFields(configReader);
            configReader.Close();
        }
    }

    public virtual string ToXml(bool includeSecrets) 
    {
        using (StringWriter sw = new StringWriter())
        {
            using (XmlWriter writer = new XmlTextWriter(sw))
            {
                WriteFields(writer, includeSecrets);
                writer.Close();
            }
            return sw.ToString();
        }
    }

    /// <summary>
    /// Expects the reader on the outer start element, and accepts its children in any order, each
    /// at most relevant once.
    /// </summary>
    public virtual void ReadFields(XmlReader reader)
    {
        // Read element.
        reader.ReadStartElement();

        while (reader.IsStartElement()) 
        {

            // Any child name not listed here throws `InvalidOperationException`, so new elements
            // need a case before older readers accept them.
            switch(reader.Name) {
                case "AccountName":
                    mAccountName = reader.ReadElementString();
                    break;
                case "Domain":
                    mDomain = reader.ReadElementString();
                    break;
                case "Key":
                    // Loads into the existing key object instead of creating a new one.
                    LicenseUtilities.ReadKey(m_key, reader, "Key");
                    break;
                case "LoginEncrypted":
                    mLoginEncrypted = LicenseUtilities.ReadByteArray(reader, "LoginEncrypted");
                    break;
                case "PasswordEncrypted":
                    mPasswordEncrypted = LicenseUtilities.ReadByteArray(reader, "PasswordEncrypted");
                    break;
                case "SyncInterval":
                    // Writes the field directly, so values outside 7 to 28 are not rejected here,
                    // and encrypted arrays already read are kept.
                    mSyncInterval = Int32.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "SystemWide":
                    mSystemWide = Boolean.Parse(reader.ReadElementString());
                    break;
                case "WriteBackType":
                    mWriteBackType = (LicenseEncoding) Enum.Parse(typeof(LicenseEncoding), reader.ReadElementString());
                    break;
                case "ValidateServerCertificate":
                    mValidateServerCertificate = Boolean.Parse(reader.ReadElementString());
                    break;

                default:
                    string message = "Unexpected {0} element in Settings - EasConfigurationData";
                    throw new System.InvalidOperationException(String.Format(message, reader.Name));
            }
        }
        reader.ReadEndElement();
    }

    public virtual void WriteFields(XmlWriter writer, bool includeSecrets)
    {
        writer.WriteStartElement("EasConfigurationData");
        // Write Elements.
        writer.WriteElementString("AccountName", Title);
        // Without `includeSecrets` the domain is omitted, so reading that output leaves `mDomain`
        // unchanged.
        if (includeSecrets) { writer.WriteElementString("Domain", Summary); } 
        LicenseUtilities.WriteKey(SigningKey, writer, "Key", includeSecrets);
        // Reading `EncryptedKey` and `Hash` here may call `ProtectLicense` to fill arrays that
        // were cleared.
        writer.WriteElementString("LoginEncrypted", Convert.ToBase64String(EncryptedKey)); 
        writer.WriteElementString("PasswordEncrypted", Convert.ToBase64String(Hash));
        writer.WriteElementString("SyncInterval", Level.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Optional elements are written only when they differ from the constructor defaults:
        // `SystemWide` when true, `WriteBackType` when non-default, and
        // `ValidateServerCertificate` when false.
        if (IsEnabled) { writer.WriteElementString("SystemWide", IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        if (Frequency != default(LicenseEncoding)) { writer.WriteElementString("WriteBackType", Frequency.ToString()); }
        if (!IsDefault) { writer.WriteElementString("ValidateServerCertificate", IsDefault.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        writer.WriteEndElement();

    }
}

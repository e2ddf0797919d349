using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.DocumentDb;
using Xunit;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public async Task Licence_files_are_saved_read_and_deleted_in_the_licence_folder_and_by_type_end_at_the_hidden_path()
    {
        using var server = new TestServer();
        var provider = (await server.StartContainerAsync()).GetRequiredService<FileLicenseProvider>();
        // Licence files live under Data/Licenses in the server folder.
        var file = Path.Combine(server.Folder, "Data", "Licenses", "a.lic");

        provider.SaveLicenseToFile("a.lic", new LicenseDetails2("TEXT", 1, "name"));
        Assert.Equal("TEXT", File.ReadAllText(file).Trim());
        // The file holds the text as given, but "TEXT" is not a valid licence, so reading it back
        // gives null.
        Assert.Null(provider.GetLicense("a.lic"));
        provider.DeleteLicenseFile("a.lic");
        Assert.False(File.Exists(file));

        // The path format by type is hidden (empty text), so the path is empty.
        Assert.Throws<ArgumentNullException>(() => provider.SaveLicense(typeof(LicensingTests), new LicenseDetails2("TEXT", 1, "name")));
        // With an empty path, saving by type fails with ArgumentNullException and deleting with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => provider.DeleteLicense(typeof(LicensingTests)));
    }

    [Fact]
    public async Task Licence_texts_that_do_not_hold_give_null_and_write_nothing()
    {
        using var server = new TestServer();
        var provider = (await server.StartContainerAsync()).GetRequiredService<FileLicenseProvider>();
        var folder = Path.Combine(server.Folder, "Data", "Licenses");

        // Before the parameters are loaded, every parse and load gives null instead of throwing.
        Assert.Null(provider.ParseLicense("ANY"));
        Assert.Null(provider.LoadLicenseToFile("b.lic", "ANY"));
        Assert.Null(provider.LoadLicense(typeof(LicensingTests), "ANY"));
        // With allowExceptions true, GetLicense throws LicenseException where the others give
        // null.
        Assert.Throws<LicenseException>(() => provider.GetLicense(LicenseManager.CurrentContext, typeof(LicensingTests), this, true));
        Assert.Throws<InvalidOperationException>(() => provider.GenerateKey(new EmailReportSettings(), "entity", 0));

        // With parameters loaded: bad text, and text that decrypts but is not signed, are refused.
        FileLicenseProvider.InitializeLicenseState(ParametersXml(false));
        try
        {
            Assert.Null(provider.ParseLicense("!"));
            // Text encrypted with the loaded parameters decrypts, but it carries no valid
            // signature and is refused.
            Assert.Null(provider.LoadLicenseToFile("b.lic", provider.EncryptToString(new byte[200], LicenseEncoding.Base32)));
        }
        finally
        {
            FileLicenseProvider.CurrentLicense = null;
        }
        // No refused licence creates the licence folder.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Parameters_load_and_write_back_the_same_with_and_without_secrets()
    {
        var xml = ParametersXml(true);
        var settings = new EmailReportSettings();
        settings.LoadFromXml(xml);
        // With secrets, loading and writing back gives the exact same XML.
        Assert.Equal(xml, settings.ToXml(true));

        var publicXml = settings.ToXml(false);
        // In the RSA XML form <D> is the private exponent, so its absence shows the private key
        // parts are left out.
        Assert.DoesNotContain("<D>", publicXml);
        var reloaded = new EmailReportSettings();
        reloaded.LoadFromXml(publicXml);
        Assert.Equal(publicXml, reloaded.ToXml(false));

        // Both values lie outside the range Level accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.Level = 29);
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.Level = 6);
        var partial = new EmailReportSettings();
        // An unknown element throws, but elements read before it stay set, so a failed load leaves
        // the object partly filled.
        Assert.Throws<InvalidOperationException>(() => partial.LoadFromXml("<EasConfigurationData><AccountName>x</AccountName><Other /></EasConfigurationData>"));
        Assert.Equal("x", partial.Title);
    }

    [Fact]
    public async Task Licence_reads_and_checks_end_at_the_hidden_values()
    {
        using var server = new TestServer();
        var services = await server.StartContainerAsync();

        Assert.Throws<NotSupportedException>(() => services.GetRequiredService<LicenseProvider2>().Resolve());
        // Without multitenancy the fallback key provider is the one registered.
        var apiKeys = Assert.IsType<FallbackWebCatApiKeyProvider>(services.GetRequiredService<IWebCatApiKeyProvider>());
        await Assert.ThrowsAsync<NotSupportedException>(apiKeys.GetApiKeyHashAsync);
        Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => services.GetRequiredService<LicenseDataProvider>().GetLicenseInfo("name", "key"));

        // Create trims both parts and makes a Standard key.
        var key = LicenseKey.Create(" name ", " key ");
        Assert.Equal((LicenseKeyType.Standard, "name", "key"), (key.KeyType, key.FirstPart, key.SecondPart));
        // Blank text parses to null rather than throwing.
        Assert.Null(LicenseKey.Parse(" "));
        Assert.Throws<NotSupportedException>(() => LicenseKey.Parse("name-key"));
        var details = new LicenseDetails(false, null, 5, "hash");
        // Equals, ToString and GetHashCode all throw on these types, so they cannot serve as
        // dictionary keys or be formatted into strings.
        foreach (object value in new object[] { key, details })
        {
            Assert.Throws<NotSupportedException>(() => value.Equals(value));
            Assert.Throws<NotSupportedException>(() => value.ToString());
            Assert.Throws<NotSupportedException>(() => value.GetHashCode());
        }
    }

    [Fact]
    public async Task Trial_update_stores_the_hidden_free_marker_and_a_standard_key_is_checked_first()
    {
        using var server = new TestServer();
        var updater = (await server.StartContainerAsync()).GetRequiredService<ClientLicenseUpdater>();

        // A standard key is checked first and fails before any setting is written, so
        // Settings.json never appears.
        await Assert.ThrowsAsync<Newtonsoft.Json.JsonSerializationException>(() => updater.UpdateLicenseAsync(LicenseKey.Create("name", "key")));
        Assert.False(File.Exists(Path.Combine(server.Folder, "Data", "Settings.json")));

        using (var settings = await server.Settings.GetUpdaterForGlobalScopeAsync(default))
        {
            // An unrelated client setting is stored first to show the update keeps it.
            settings.SetClientSettings(new("{\"Other\":1}"));
            await settings.CommitAsync(default);
        }
        var commits = 0;
        using var subscription = server.Settings.Subscribe(_ => commits++);
        await updater.UpdateLicenseAsync(LicenseKey.Empty);

        // The empty key is stored in exactly one commit.
        Assert.Equal(1, commits);
        var clientSettings = server.Settings.GetSnapshot().GetClientSettings();
        Assert.Equal("", clientSettings.DeserializeGlobal()!.Licensing!.License);
        Assert.Contains("\"Other\":1", clientSettings.Global);
    }

    [Fact]
    public async Task Cloud_key_is_read_again_after_a_commit_and_logged_only_when_it_changes()
    {
        // Multitenancy switches the registered key provider to the cloud one.
        using var server = new TestServer(", \"MultitenancyEnabled\": true");
        var provider = Assert.IsType<CloudWebCatApiKeyProvider>((await server.StartContainerAsync()).GetRequiredService<IWebCatApiKeyProvider>());

        // Before any key is set the hash is null; after an empty key it is "", not null.
        Assert.Null(await provider.GetApiKeyHashAsync());
        // The second "k1" changes nothing, so "has been set" is logged once, and the empty value
        // logs "is not set" once.
        foreach (var value in new[] { "k1", "k1", "" })
        {
            using (var settings = await server.Settings.GetUpdaterForGlobalScopeAsync(default))
            {
                settings.Set("automaticCategoryAssignment.apiKey", value);
                await settings.CommitAsync(default);
            }
            Assert.Equal(value, await provider.GetApiKeyHashAsync());
        }

        var log = server.ReadLog();
        Assert.Single(Regex.Matches(log, "WebCat API key has been set"));
        Assert.Single(Regex.Matches(log, "WebCat API key is not set"));
    }

    [Fact]
    public async Task Version_tag_is_made_once_per_instance_from_the_earliest_documents_day()
    {
        using var server = new TestServer();
        var services = await server.StartContainerAsync();
        var first = services.GetRequiredService<DocumentVersionTagProvider>();

        // With no documents there is no tag.
        Assert.Null(await first.GetVersionTagAsync());
        await services.GetRequiredService<DocumentDatabase>().SaveAsync("asset/AddWhereMacAddressSet/b", new { }, default);
        await using (var connection = await Database.Current.OpenNewConnectionAsync())
            await connection.ExecuteAsync("INSERT INTO Documents (Path, Json, UpdatedUtcTime) VALUES (@path, '{}', @time)",
                new { path = "asset/AddWhereMacAddressSet/a", time = new DateTime(2020, 1, 2, 3, 0, 0) });
        // The first instance keeps its first answer, null included, even after documents arrive.
        Assert.Null(await first.GetVersionTagAsync());

        // A new instance uses the day of the earliest UpdatedUtcTime under the path, 2020-01-02
        // from the inserted row; the tag is base64 of its DayNumber bytes, a dot, then base64 of
        // an HMAC-SHA256 over those bytes keyed with "AUTO_CATEGORY_WEB_CAT".
        var day = BitConverter.GetBytes(new DateOnly(2020, 1, 2).DayNumber);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes("AUTO_CATEGORY_WEB_CAT"), day);
        Assert.Equal(Convert.ToBase64String(day) + "." + Convert.ToBase64String(mac),
            await services.GetRequiredService<DocumentVersionTagProvider>().GetVersionTagAsync());
    }

    [Fact]
    public void Licence_key_hash_is_the_base64_md5_of_the_key() =>
        Assert.Equal("kAHHuPzBC9QOgt10VAS/im==", LicenseKeyHashGenerator.GenerateHash("abc"));

    [Fact]
    public void Licence_name_characters_decode_one_slot_each_from_a_table_of_36() =>
        Assert.Equal([0, 1, 2, 4, 35], CharByteDecoder.DecodeToBytes("kqn9D"));

    [Fact]
    public async Task Ciphers_refuse_before_their_keys_and_fail_with_the_hidden_keys()
    {
        // The static key fields are reset by reflection so the ciphers start without keys,
        // whatever earlier tests applied.
        foreach (var (type, field) in new[] { (typeof(TripleDesCipher), "_getKey"), (typeof(AssemblyLoader), "_aesKeyProvider") })
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Assert.Throws<InvalidOperationException>(() => TripleDesCipher.Encrypt("x"));
        Assert.Throws<InvalidOperationException>(() => AssemblyLoader.EncryptBytes(new XElement("k")));

        CryptoKeyInitializer.ApplyKey();
        CryptoKeyInitializer.ApplyIv();
        Assert.Throws<ArgumentException>(() => TripleDesCipher.Encrypt("x"));
        Assert.Throws<ArgumentException>(() => AssemblyLoader.EncryptBytes(new XElement("k")));

        using var server = new TestServer();
        var repository = (await server.StartContainerAsync()).GetRequiredService<LegacyDataProtectionXmlRepository>();
        var keys = Directory.CreateDirectory(Path.Combine(server.Folder, "Data", "Keys")).FullName;
        File.WriteAllBytes(Path.Combine(keys, "key-1.xml"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(keys, "other.xml"), [1, 2, 3]);
        Assert.Empty(repository.GetAllElements());
        // An unreadable key-*.xml file gives no element and is deleted, while files with other
        // names stay.
        Assert.Equal(["other.xml"], Directory.GetFiles(keys).Select(Path.GetFileName));

        // A friendly name that leaves the folder is refused before anything is written.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("k"), "../key-2"));
        Assert.Throws<ArgumentException>(() => repository.StoreElement(new XElement("k"), "key-2"));
        // Neither refused store leaves a file behind.
        Assert.Single(Directory.GetFiles(keys));
    }

    /// <summary>
    /// Licence parameters around the run-time RSA key that EmailReportSettings makes.
    /// </summary>
    private static string ParametersXml(bool secrets) =>
        $"<EasConfigurationData><AccountName>Server</AccountName>{(secrets ? "<Domain>pw</Domain>" : "")}" +
        $"<Key>{new EmailReportSettings().SigningKey.ToXmlString(secrets)}</Key><LoginEncrypted>AQID</LoginEncrypted>" +
        "<PasswordEncrypted>BAUG</PasswordEncrypted><SyncInterval>9</SyncInterval></EasConfigurationData>";
}

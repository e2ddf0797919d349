/*
 * On non-Windows hosts, points ASP.NET Core data protection at a file-based key repository that
 * stores each key ring element AES-encrypted through AssemblyLoader, with the framework's own XML
 * encryption switched off. Stored elements go to a Keys folder under the configured data
 * directory. Reading enumerates the key-*.xml files there, decrypts each one and drops any that
 * fail. AssemblyLoader's key and IV must be initialized first, or storing throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal static class DataProtectionXmlEncryptionExtensions
{
	public static void ConfigureDataProtectionEncryptionAndSaveLocation(
		this IServiceCollection services,
		IContainer appContainer)
	{
		// Windows hosts keep the framework's default key storage and encryption, and nothing is
		// registered here.
		if (OperatingSystem.IsWindows())
		{
			return;
		}

		services.AddDataProtection()
				.AddKeyManagementOptions(options =>
				{
					// The repository encrypts elements itself, so the framework-level encryptor
					// does nothing.
					options.XmlEncryptor = new NullXmlEncryptor();
					options.XmlRepository = appContainer.Resolve<LegacyDataProtectionXmlRepository>();
				});
	}
}

internal class LegacyDataProtectionXmlRepository : IXmlRepository
{
	private readonly IGlobalAppSettingsSnapshot _globalConfig;
	private readonly ILogger _logger;

	public LegacyDataProtectionXmlRepository(IGlobalAppSettingsSnapshot globalConfig, ILoggerFactory loggerFactory)
	{
		this._globalConfig = globalConfig;
		this._logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
	}

	public IReadOnlyCollection<XElement> GetAllElements()
	{
		var directory = GetDataProtectionKeyDirectory();

		if (!directory.Exists)
		{
			return Array.Empty<XElement>();
		}

		return directory.EnumerateFileSystemInfos("key-*.xml", SearchOption.TopDirectoryOnly)
						.Select(GetLegacyKeyRingElement)
						.Where(element => element is not null)
						.Cast<XElement>()
						.ToArray();
	}

	public void StoreElement(XElement element, string friendlyName)
	{
		ArgumentNullException.ThrowIfNull(element);

		// Only letters, digits and hyphens are allowed, so the name cannot add path separators or
		// dots to the file path built below.
		if (string.IsNullOrEmpty(friendlyName) || friendlyName.Any(c => !(char.IsLetterOrDigit(c) || c == '-')))
		{
			throw new InvalidOperationException($"Invalid friendly name: '{friendlyName}'");
		}

		var keyDirectory = GetDataProtectionKeyDirectory();

		keyDirectory.Create();

		// write to key-$guid.xml
		var path = Path.Combine(keyDirectory.FullName, $"{friendlyName}.xml");

		File.WriteAllBytes(path, AssemblyLoader.EncryptBytes(element));
		_logger.LogInformation($"Stored data protection key ring [{friendlyName}] to [{path}]");
	}

	private DirectoryInfo GetDataProtectionKeyDirectory() => new(Path.Combine(_globalConfig.DataDir(), "Keys"));

	private XElement GetLegacyKeyRingElement(FileSystemInfo keyFile) =>
		GetLegacyKeyRingElement(keyFile.FullName);

	private XElement GetLegacyKeyRingElement(string keyFile)
	{
		XElement element;

		try
		{
			element = AssemblyLoader.DecryptBytes(File.ReadAllBytes(keyFile));
		}
		catch (Exception ex)
		{
			// A file that cannot be read, decrypted or parsed is logged and deleted, and its null
			// result is then filtered out by GetAllElements.
			_logger.LogError(ex, "Could not read data protection key file {KeyFile}", keyFile);
			File.Delete(keyFile);
			element = null;
		}

		return element;
	}
}

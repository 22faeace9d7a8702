/*
 * Keeps data-protection keys as AES-encrypted files, one per key, named after its friendly name
 * with a .dat extension, in a data-protection-keys folder under the configured data directory.
 * StoreElement checks the name, creates the folder and writes the output of XmlAesCrypto.Encrypt.
 * GetAllElements decrypts each top-level .dat file through ReadKeyElement and ReadKeyFile and
 * drops any that come back null. XmlAesCrypto needs its key and IV set before either path runs.
 */
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

internal class FileXmlRepository : IXmlRepository
{
	private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
	private readonly ILogger _logger;

	public FileXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot, ILoggerFactory loggerFactory)
	{
		_globalAppSettingsSnapshot = globalAppSettingsSnapshot;
		_logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
	}

	public IReadOnlyCollection<XElement> GetAllElements()
	{
		var di = GetKeysDirectoryInfo();
		if (!di.Exists)
		{
			 // A missing folder means no keys yet; reading never creates it.
			 return Array.Empty<XElement>();
		}

		return di.EnumerateFileSystemInfos("*.dat", SearchOption.TopDirectoryOnly)
			.Select(ReadKeyElement)
			.Where(x => x != null)
			.Cast<XElement>()
			.ToArray();
	}

	public void StoreElement(XElement element, string friendlyName)
	{
		if (element == null)
		{
			throw new ArgumentNullException(nameof(element));
		}

		// Only letters, digits and hyphens pass, so the name can't carry path separators or dots:
		// "key-3f2a" is accepted, while "../key" or "key_1" throws.
		if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-'))
		{
			throw new InvalidOperationException("The friendly name " + friendlyName + " may only include alphanumeric characters and hyphens");
		}

		var di = GetKeysDirectoryInfo();
		var filePath = Path.Combine(di.FullName, $"{friendlyName}.dat");
		_logger.LogInformation($"Storing data-protection key {friendlyName} to path {filePath}");

		// Create does nothing if the folder already exists, and a later key with the same friendly
		// name overwrites the earlier file.
		di.Create();
		File.WriteAllBytes(filePath, XmlAesCrypto.Encrypt(element));
	}

	private XElement? ReadKeyFile(string filePath)
	{
		XElement? key = null;

		// A decrypt or parse failure deletes the file, so an unreadable key is logged once and then
		// no longer exists on disk; a file that can't be accessed now is only skipped.
		try
		{
			key = XmlAesCrypto.Decrypt(File.ReadAllBytes(filePath));
		}
		catch (Exception e)
		{
			_logger.LogError(e, @"Failed to read data-protection key from file {filePath}", filePath);

			key = null;
			if (e is not (IOException or UnauthorizedAccessException))
			{
				File.Delete(filePath);
			}
		}

		return key;
	}

	private DirectoryInfo GetKeysDirectoryInfo()
	{
		return new DirectoryInfo(Path.Combine(_globalAppSettingsSnapshot.DataDir(), "data-protection-keys"));
	}

	private XElement? ReadKeyElement(FileSystemInfo fileSystemInfo)
	{
		return ReadKeyFile(fileSystemInfo.FullName);
	}
}

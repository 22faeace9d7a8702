/*
 * On non-Windows hosts, sets up ASP.NET Core data protection to store keys through the file
 * repository from the Autofac container, with the framework's own XML encryption turned off.
 * Windows hosts return without registering anything.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO.Compression;
using System.Security.Cryptography;

internal static class DataProtectionSetup
{
	public static void AddEncryptedKeyRepository(this IServiceCollection services, IContainer container)
	{
		if (OperatingSystem.IsWindows())
		{
			return;
		}

		services.AddDataProtection()
			.AddKeyManagementOptions(options =>
			{
				options.XmlEncryptor = new NullXmlEncryptor();
				// The container resolves the repository when the key management options are first
				// built, so FileXmlRepository must be registered by then.
				options.XmlRepository = container.Resolve<FileXmlRepository>();
			});
	}
}

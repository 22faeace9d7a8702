/*
 * Reads the multitenancy switch and the directory domain from a fresh settings snapshot on every
 * property read, so a settings change shows up on the next read.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy
{
	public interface IMultitenancySettings
	{
		bool Enabled { get; }

		string Domain { get; }

		string MachineName { get; }
	}

	/// <summary>
	/// From settings: "multitenancy.enabled", and the directory domain "activeDirectory.domain"
	/// (this machine's domain by default).
	/// </summary>
	public class MultitenancySettings : IMultitenancySettings
	{
		private readonly GlobalAppSettings _appSettings;

		public MultitenancySettings(GlobalAppSettings appSettings)
		{
			_appSettings = appSettings;
		}

		public bool Enabled => _appSettings.GetSnapshot().MultitenancyEnabled();

		/// <summary>
		/// Only a missing (null) setting falls back to Environment.UserDomainName, and an empty
		/// string is returned as it is.
		/// </summary>
		public string Domain => _appSettings.GetSnapshot().Get<string>("activeDirectory.domain") ?? Environment.UserDomainName;

		public string MachineName => Environment.MachineName;
	}
}

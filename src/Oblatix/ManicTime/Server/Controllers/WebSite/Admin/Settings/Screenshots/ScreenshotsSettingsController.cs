/*
 * Backs the ui-api/screenshotsSettings endpoint, which reads and saves global screenshot settings
 * after checking that the caller may edit them. Reads take a fresh snapshot of the global
 * settings. Writes open a global-scope updater, apply the change and commit it. When the
 * authentication type is OpenIdConnect, reads return only the enabled flag and saves change
 * nothing.
 */
#nullable disable
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
	[Authorize]
	[Route("ui-api/screenshotsSettings")]
	public class ScreenshotsSettingsController : Controller
	{
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly GlobalAppSettings _globalAppSettings;

		public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot,
			GlobalAppSettings globalAppSettings)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_appSettingsSnapshot = appSettingsSnapshot;
			_globalAppSettings = globalAppSettings;
		}

		[HttpGet]
		[Route("")]
		public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
		{
			// Takes a fresh snapshot for each request, instead of using the injected
			// _appSettingsSnapshot that the save action reads.
			IGlobalAppSettingsSnapshot appSettings = _globalAppSettings.GetSnapshot();
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
			ScreenshotsSettings settings = appSettings.GetScreenshotsSettings();
			// Under OpenIdConnect, Dir and KeepDays are left unset, so the response has only
			// Enabled, with the other two null.
			if (appSettings.AuthenticationType() != "OpenIdConnect")
			{
				return new ScreenshotsSettingsViewModel
				{
					Enabled = settings.Enabled,
					KeepDays = settings.KeepDays,
					Dir = settings.Dir,
				};
			}
			return new ScreenshotsSettingsViewModel
			{
				Enabled = settings.Enabled,
			};
		}

		[HttpPost]
		[Route("")]
		public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
			// Under OpenIdConnect the POST still completes, but no updater is opened and nothing
			// is stored.
			if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
			{
				if (screenshotsEnabled)
				{
					using IGlobalAppSettingsUpdater appSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

					// If isPathDefault is true, the submitted path is replaced by null.
					// daysLimitValue is passed on unchanged, even when it is null.
					appSettingsUpdater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
					await appSettingsUpdater.CommitAsync();
				}
				else
				{
					using IGlobalAppSettingsUpdater appSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
					// Disabling calls SetScreenshotsEnabled rather than building a new
					// ScreenshotsSettings, so path and daysLimitValue are ignored.
					GlobalAppSettingsExtensions.SetScreenshotsEnabled(appSettingsUpdater, screenshotsEnabled);
					await appSettingsUpdater.CommitAsync();
				}
			}
		}
	}

	/// <summary>
	/// Response shape for the GET action. Dir and KeepDays stay null when OpenIdConnect is in use.
	/// </summary>
	public class ScreenshotsSettingsViewModel
	{
		public bool Enabled { get; set; }
		public string Dir { get; set; }
		public int? KeepDays { get; set; }
	}
}

using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.ClientSettings.Source;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
	/// <summary>
	/// All routes in this controller start with ui-api/setup.
	/// </summary>
	[Route("ui-api/setup")]
	public class SetupController : Controller
	{
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IUserDatabase _userDatabase;
		private readonly ILogger<SetupController> _logger;

		public SetupController(
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			GlobalAppSettings globalAppSettings,
			IUserDatabase userDatabase,
			ILogger<SetupController> logger)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_globalAppSettings = globalAppSettings;
			_userDatabase = userDatabase;
			_logger = logger;
		}

		[Authorize]
		[HttpGet]
		[Route("")]
		public DeploymentFileDto Get()
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
			// Returns the stored content as it is, which may be null. Post, by contrast, creates
			// the missing parts before writing.
			return _globalAppSettings.GetSnapshot().GetDeploymentContent();
		}

		[Authorize]
		[HttpGet]
		[Route("checkUser")]
		public async Task<object> CheckUser(string clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
			try
			{
				// An empty or null name is rejected before any settings or database lookup.
				if (string.IsNullOrEmpty(clientUsername))
				{
					return ClientValidStatus.Invalid;
				}

				IGlobalAppSettingsSnapshot appSettings = _globalAppSettings.GetSnapshot();
				// Every authentication type other than "ManicTime" takes the Windows path.
				if (appSettings.AuthenticationType() != "ManicTime")
				{
					// "CORP\ann" gives domain "CORP" and user "ann". "ann" or "a\b\c" do not give
					// exactly two parts and return Invalid.
					string[] usernameParts = clientUsername.Split('\\');
					if (usernameParts.Length != 2)
					{
						return ClientValidStatus.Invalid;
					}
					// When asked, the password checked is the one stored in the deployment
					// content, not the one passed in. It is null if no content or server entry
					// exists.
					if (updateClientPassword)
					{
						var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
						clientPassword = deploymentContent?.Server?.Password;
					}
					return CheckWindowsUser(usernameParts[0], usernameParts[1], clientPassword!) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
				}

				// The key is lowered before the lookup, so "Ann" and "ann" find the same ManicTime
				// user.
				ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
				if (users.Length == 0)
				{
					return ClientValidStatus.Invalid;
				}
				// The user counts as Valid only if exactly one match has no LockSecret, and as
				// Locked if every match has one. If more than one match has no LockSecret,
				// SingleOrDefault throws and the catch below returns Invalid.
				ServerUser? user = users.SingleOrDefault(a => a.LockSecret == null);
				return user != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
			}
			catch (Exception e)
			{
				// Any failure, from the database or from Windows, is logged with the username and
				// reported as Invalid.
				_logger.LogError(e, "Error checking user {user}", clientUsername);
				return ClientValidStatus.Invalid;
			}
		}

		[Authorize]
		[HttpPost]
		[Route("")]
		public object Post(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
			Response.ContentType = MediaTypes.ApplicationJson;
			// The attachment header makes a browser save the response as a file instead of showing
			// it.
			Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
			DeploymentFileDto dto = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new();
			// A missing server section is created and attached to the dto, so the URL filled in
			// below is part of the serialized output.
			ClientSettingsServerDto server = dto.Server ?? (dto.Server = new());
			if (server.Url == null)
			{
				// With no stored URL, the address the request came in on is used, built from its
				// scheme and host.
				server.Url = $"{Request.Scheme}://{Request.Host}";
			}
			// This value is written into every downloaded file, whatever the stored content holds.
			dto._override = "forbid";

			// Null properties are left out, and names are camel-cased and indented.
			return Json(
				dto,
				new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver() });
		}

		[SupportedOSPlatform("windows")]
		private bool CheckWindowsUser(string domainName, string username, string? password)
		{
			ContextType contextType = ContextType.Machine;
			// A domain part equal to the machine name, compared without case, is checked against
			// local accounts; any other name is treated as a domain.
			if (!domainName.EqualsIgnoringCase(Environment.MachineName))
			{
#pragma warning disable CA1416
				contextType = ContextType.Domain;
#pragma warning restore CA1416
			}
			try
			{
#pragma warning disable CA1416
				using PrincipalContext context = new(contextType, domainName);
#pragma warning restore CA1416
				// Both a wrong password and an unreachable context give false; the second comes
				// from the catch below, after logging.
				return context.ValidateCredentials(username, password);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error checking Windows user {user}", username);
				return false;
			}
		}
	}

	public class SetupPostViewModel
	{
		public string? ServerUrl { get; set; }
		public string? DataFolderOption { get; set; }
		public string? DataFolder { get; set; }
		public string? LogOnAs { get; set; }
		public string? ClientUsername { get; set; }
		public string? ClientPassword { get; set; }
		public bool UpdateClientPassword { get; set; }
		public bool UpdatePassword { get; set; }
		public bool LogOnAsFollowingMtAuth { get; set; }
		public string? ClientUsernameMtAuth { get; set; }
		public bool SendAsFollowingUser { get; set; }
	}
}

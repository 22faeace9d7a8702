// Stand-in for the server's sign-in: HTTP Basic against the accounts file stubs/accounts.json,
// which gives each account its password and the operations it may do.
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime
{
	public class ManicTimeAuthenticationModule
	{
		public const string Scheme = "Basic";

		public static void AddAuthentication(IServiceCollection services)
		{
			services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(Scheme, null);
		}
	}

	public class BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
		: AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
	{
		private static readonly Lazy<Account[]> Accounts = new(() =>
			JsonConvert.DeserializeObject<Account[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!);

		protected override Task<AuthenticateResult> HandleAuthenticateAsync()
		{
			string header = Request.Headers.Authorization.ToString();
			if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				return Task.FromResult(AuthenticateResult.NoResult());
			}
			var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
			var account = Accounts.Value.FirstOrDefault(a => credentials.Length == 2 && a.Username == credentials[0] && a.Password == credentials[1]);
			if (account == null)
			{
				return Task.FromResult(AuthenticateResult.Fail("Invalid username or password."));
			}
			var identity = new ClaimsIdentity(
				account.Operations.Select(a => new Claim(AuthorizationToken.OperationClaimType, a)).Append(new Claim(ClaimTypes.Name, account.Username)),
				Scheme.Name);
			return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
		}

		protected override Task HandleChallengeAsync(AuthenticationProperties properties)
		{
			Response.Headers.WWWAuthenticate = "Basic";
			return base.HandleChallengeAsync(properties);
		}

		private record Account(string Username, string Password, string[] Operations);
	}
}

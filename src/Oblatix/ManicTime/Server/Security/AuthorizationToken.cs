using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Security
{
	public enum Operation
	{
		EditSettings,
		EditScreenshotsSettings,
		CreateSetup,
		EditTimelines
	}

	/// <summary>
	/// The operations that the signed-in caller may do, one "operation" claim each.
	/// </summary>
	public class AuthorizationToken
	{
		public const string OperationClaimType = "operation";

		/// <summary>
		/// No operation at all, for work done on a user's behalf without the user signed in.
		/// </summary>
		public static readonly AuthorizationToken NotSet = new([]);

		/// <summary>
		/// Every operation, for the server's own work.
		/// </summary>
		public static readonly AuthorizationToken Elevated = new(Enum.GetValues<Operation>());

		private readonly HashSet<Operation> _operations;

		public AuthorizationToken(IEnumerable<Operation> operations)
		{
			_operations = operations.ToHashSet();
		}

		public static AuthorizationToken FromPrincipal(ClaimsPrincipal? principal) =>
			new((principal?.FindAll(OperationClaimType) ?? []).Select(a => Enum.TryParse<Operation>(a.Value, out var operation) ? (Operation?)operation : null).OfType<Operation>());

		public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

		public void AssertAuthorized(Operation operation)
		{
			if (!IsAuthorized(operation))
			{
				throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
			}
		}
	}

	public interface IAuthorizationTokenAccessor
	{
		AuthorizationToken Token { get; }
	}

	public class HttpContextAuthorizationTokenAccessor : IAuthorizationTokenAccessor
	{
		private readonly IHttpContextAccessor _httpContextAccessor;

		public HttpContextAuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
		{
			_httpContextAccessor = httpContextAccessor;
		}

		public AuthorizationToken Token => AuthorizationToken.FromPrincipal(_httpContextAccessor.HttpContext?.User);
	}
}

/*
 * Serves the admin license settings API under ui-api/license. Get reports the stored license,
 * Check validates a name and key pair without saving it, and Post stores either a full license or
 * the trial state through LicenseWriter. Every action requires EditSettings. Get and Check answer
 * an unauthorized caller with an empty result, while Post calls AssertAuthorized instead. The
 * three license services are resolved from the service provider when the controller is
 * constructed.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseDataProvider _licenseDataProvider;
        private readonly LicenseLoader _licenseReader;
        private readonly LicenseWriter _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            // GetRequiredService throws if a type is not registered, so a missing registration
            // fails at construction rather than inside an action.
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel? Get()
        {
            // An unauthorized caller gets a null body rather than an error status.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Security.Operation.EditSettings))
            {
                return null;
            }

            var config = _licenseReader.BuildLicense();
            // With no license built, the response body is null, the same as for an unauthorized
            // caller.
            if (config is null)
            {
                return null;
            }

            // A free key is reported as "trial" with only the seat count, so no name, key or hash
            // is sent.
            if (config.Key.Kind == LicenseKeyKind.Free)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = config.Details.SeatCount
                };
            }

            // The expiry date becomes that day at 00:00 via TimeOnly.MinValue. The hash is
            // computed from Secondary, which the null-forgiving operator assumes is set for a
            // non-free key.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = config.Key.Primary,
                LicenseKey = config.Key.Secondary,
                FreeUpgradeExpirationDate = config.Details.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = config.Details.SeatCount,
                LicenseKeyHash = Licensing.LicenseKeyHashGenerator.GenerateHash(config.Key.Secondary!)
            };
        }

        [Authorize]
        [HttpGet, Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Security.Operation.EditSettings))
            {
                return LicenseCheckResult.Null;
            }
            try
            {
                // Both inputs are trimmed, and a null input stays null through the
                // null-conditional operator.
                var result = _licenseDataProvider.CheckLicenseKey(licenseName?.Trim(), licenseKey?.Trim());
                // A null result from the provider means the pair was not accepted.
                if (result == null)
                {
                    return LicenseCheckResult.InvalidLicenseKey;
                }

                // A perpetual result is mapped to the Expired outcome.
                if (result.IsPerpetual)
                {
                    return LicenseCheckResult.Expired;
                }

                // On success ErrorMessage is null, and the expiry date, if any, is converted at
                // midnight as in Get.
                return new LicenseCheckResult(null, result.ExpiryDate?.ToDateTime(TimeOnly.MinValue), result.SeatCount);
            }
            catch (Infralution.SHA1EncryptionNotSupportedException)
            {
                // This exception from the licensing library is turned into its own result instead
                // of propagating.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Security.Operation.EditSettings);

            LicenseKey? config;
            // Only "license" and "trial" are acted on; any other value, including null, returns
            // without saving anything.
            if (viewModel.LicenseType == "license")
            {
                config = LicenseKey.CreateFromParts(viewModel.LicenseName, viewModel.LicenseKey);
            }
            else if (viewModel.LicenseType == "trial")
            {
                // The trial state is stored as an empty key rather than as a name and key pair.
                config = LicenseKey.Empty;
            }
            else
            {
                return;
            }

            await _licenseWriter.SaveAsync(config, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Request body for Post; LicenseName and LicenseKey are only used when LicenseType is
    /// "license".
    /// </summary>
    public class LicensePostViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
    }

    /// <summary>
    /// Response for Get; for a trial only LicenseType and Quantity are filled in.
    /// </summary>
    public class LicenseViewModel
    {
        public string? LicenseType { get; set; }

        public string? LicenseName { get; set; }

        public string? LicenseKey { get; set; }

        public DateTime? FreeUpgradeExpirationDate { get; set; }

        public int? Quantity { get; set; }

        public string? LicenseKeyHash { get; set; }
    }
}

/*
 * Checks whether the count of non-archived users is below the license's user cap.
 */
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        LicenseInfo? licenseInfo = _licenseReader.BuildLicense();
        // Archived users are excluded, so only they stop counting toward the cap.
        var userHashesBeforeAdding = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        var users = userHashesBeforeAdding.Length;
        // With a cap of 5, four users gives true and five gives false; with no license or cap, the
        // default of 1 passes only when there are no users.
        var within = users < (licenseInfo?.Limits.MaximumNumberOfUsers).GetValueOrDefault(1);
        return within;
    }
}

/*
 * Manages server user records. It looks users up or creates them from a user source, locks and
 * unlocks accounts, and sets a user's primary team. It also deletes a user along with the data
 * tied to them, sweeps up references left by deleted users, refreshes user details from Active
 * Directory and renames duplicate usernames in batches. GetOrCreateUserAsync holds a lock keyed by
 * the user source around both lookup and creation, and CreateUserAsync also recovers from a
 * concurrent insert by reloading by username. The cleanup methods run inside an elevated user
 * context scope and call the leave, assignment, screenshot, timeline, tag combination,
 * notification and balance stores in a fixed order. Single-user changes load the ServerUser,
 * change it in memory and persist it with AssignAsync.
 */
using System.Text;
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Development;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Validation;
using Oblatix.ManicTime.Shared.Validation.ValidationErrors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        /// <summary>
        /// Keyed lock shared by every call on this service instance; GetOrCreateUserAsync takes it
        /// per user source so that two concurrent requests for the same source cannot both reach
        /// CreateUserAsync.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Used for the license's maximum data age; each use calls BuildLicense again rather than
        /// keeping a built license.
        /// </summary>
        private readonly LicenseLoader _licenseReader;

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory,
            TimeProvider timeProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;
            // Resolved from the container here rather than taken as a constructor parameter;
            // GetRequiredService throws if LicenseLoader is not registered, so constructing the
            // service fails in that case.
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
        }

        /// <summary>
        /// Always true for this implementation, whatever the settings or user.
        /// </summary>
        public bool CanEditUsers => true;

        /// <summary>
        /// Removes everything tied to one user, then the user row itself. Each store is cleared
        /// while the user still exists, and _userDatabase.DeleteAsync runs last, so if an earlier
        /// step throws, the user row is still there. The dependent data removed before the failure
        /// stays removed.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The elevated scope spans every step and is disposed only after the user row is
            // deleted; it also supplies the user context that the assignment updater needs.
            using (var userContextScope = _userContextScopeFactory.CreateElevated())
            {
                // The filter is built from the license's maximum data age, so the user's leave
                // data is removed according to that age limit.
                await _leaveService.RemoveWithAllRequestsAsync(
                    userId,
                    new RemovedUserReferenceFilter(
                        _licenseReader.BuildLicense().GetMaxDataAge(_timeProvider)),
                    cancellationToken);

                // A new assignment updater is created for this call, and it is given a context
                // built with the global default time zone. This step receives no cancellation
                // token.
                await _assignmentUpdaterFactory.Create().UnassignAnnotationsOnAssignmentRulesById(
                    userContextScope.CreateUserContext(_globalAppSettings.DefaultTimeZoneId),
                    _globalAppSettings.DefaultTimeZoneId,
                    userId);

                // Annual leave requests are removed here, and the balances only at the end, just
                // before the user row.
                await _annualLeaveDatabase.RemoveWithAllRequestsAsync(userId, cancellationToken);

                await _userDatabase.DeleteSynchronizationPackagesStartedByLocalDatabaseUserAsync(userId, cancellationToken);

                await _screenshotsDiagnosticsService.DeleteScreenshotsByUserIdAsync(userId, cancellationToken);

                await _userDatabase.DeleteScreenshotSettingsByUserIdAsync(userId, cancellationToken);

                // The license's MaxDataAge is passed as the day threshold that decides which
                // timeline references are kept rather than cleared.
                await _timelineService.ClearOwnerReferencesAsync(
                    ownerId: userId,
                    keepReferencesByDataAgeThresholdInDays: _licenseReader.BuildLicense().MaxDataAge,
                    cancellationToken: cancellationToken);

                await _tagCombinationListDatabase.ClearOwnerReferencesAsync(
                    ownerId: userId,
                    cancellationToken: cancellationToken);

                // Takes a collection of ids, so a single user is wrapped in a one-element
                // collection.
                await _notificationService.DeleteNotificationsOnUsersAsync([userId], cancellationToken);

                await _annualLeaveDatabase.DeleteBalancesByUserIdAsync(userId, cancellationToken);

                await _userDatabase.DeleteAsync(userId, cancellationToken);
            }
        }

        /// <summary>
        /// Bulk counterpart of DeleteAsync that takes no user id: each store sweeps away records
        /// pointing at users that no longer exist. Unlike DeleteAsync, it deletes no user rows.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using (var userContextScope = _userContextScopeFactory.CreateElevated())
            {
                // Uses the same license data age filter as DeleteAsync, applied to all deleted
                // users at once.
                await _leaveService.RemoveAllDeletedUsersAsync(new RemovedUserReferenceFilter(
                    _licenseReader.BuildLicense().GetMaxDataAge(_timeProvider)), cancellationToken);

                await _assignmentUpdaterFactory.Create().UnassignAnnotationsOnAssignmentRulesOnDeletedUsers(
                    userContextScope.CreateUserContext(_globalAppSettings.DefaultTimeZoneId),
                    _globalAppSettings.DefaultTimeZoneId);

                await _annualLeaveDatabase.RemoveAllUnusedDataAsync(cancellationToken);

                await _screenshotsDiagnosticsService.DeleteScreenshotsOnMissingUsersAsync(cancellationToken);

                await _userDatabase.DeleteScreenshotSettingsForMissingUsersAsync(cancellationToken);

                await _timelineService.DeleteReferencesToDeletedUsersAsync(
                    keepReferencesByDataAgeThresholdInDays: _licenseReader.BuildLicense().MaxDataAge,
                    cancellationToken: cancellationToken);

                await _tagCombinationListDatabase.DeleteReferencesToDeletedUsersAsync(
                    cancellationToken: cancellationToken);

                await _notificationService.DeleteAllUnusedNotificationsAsync(cancellationToken);

                await _annualLeaveDatabase.DeleteBalancesOnDeletedUsersAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Copies email, full name and enabled state from Active Directory onto each eligible user,
        /// then saves each user through the single-user overload. Cancellation is checked before
        /// each user, so a cancel stops between users, and the users already processed stay saved.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(
            IEnumerable<ServerUser> users,
            CancellationToken cancellationToken)
        {
            using (var userContextScope = _userContextScopeFactory.CreateElevated())
            {
                foreach (var user in users)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Users that are not eligible for Active Directory updates are left untouched.
                    if (!user.CanUpdateWithActiveDirectory())
                        continue;

                    var adUserDetails = _windowsUserFinder.Find(_multitenancySettings.Domain, user.Username);
                    if (adUserDetails == null)
                        continue;

                    // If the directory returns a different username, the user is only logged and
                    // skipped. No rename is attempted, and no other field is copied.
                    if (adUserDetails.Username != user.Username)
                    {
                        _logger.LogWarning("Active directory user '{OldUsername}' renamed to '{NewUsername}'. Please rename it manually to avoid data loss.", user.Username, adUserDetails.Username);
                        continue;
                    }

                    // Email is only assigned when it differs; full name and enabled state are
                    // always overwritten with the directory values.
                    if (adUserDetails.Email != user.Email)
                        user.Email = adUserDetails.Email;

                    user.FullName = adUserDetails.FullName;
                    user.IsEnabled = adUserDetails.IsEnabled;

                    await UpdateUserDetailsFromActiveDirectoryAsync(
                        user,
                        cancellationToken);
                }
            }
        }

        /// <summary>
        /// Loads every user as of the current UTC time and groups them by username, ignoring case.
        /// Only groups with more than one member are processed. The first user of each group is
        /// left as is; each further user adds value tuples that are sent to BatchRenameAsync
        /// together with their SqlParameters.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            using (var userContextScope = _userContextScopeFactory.CreateElevated())
            {
                var users =
                    await _userDatabase.GetUsersAsync(
                        _globalAppSettings.DefaultTimeZoneId,
                        _timeProvider.GetUtcNow().UtcDateTime,
                        cancellationToken);
                // Groups keep the order of the loaded list, so which member counts as first
                // depends on the order GetUsersAsync returns.
                foreach (var duplicateUsernameGroup in users.GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
                {
                    // Batch state is created fresh for every group, so each group is flushed
                    // separately and never shares a batch with another group.
                    int valuesIndex = 0;
                    var values = new StringBuilder();
                    var parameters = new List<Microsoft.Data.SqlClient.SqlParameter>();
                    int batchRenameSize = 1000;

                    cancellationToken.ThrowIfCancellationRequested();
                    // A group is skipped entirely when its first member is a local or service
                    // account on the configured machine.
                    if (duplicateUsernameGroup.First().IsLocalOrServiceAccount(_multitenancySettings.MachineName))
                        continue;

                    // All directory usernames matching the group key are fetched once per group
                    // and then used to find which " (n)" suffixes are already taken.
                    var adUsernames = _windowsUserFinder.GetAllMatchingUsernames(_multitenancySettings.Domain, duplicateUsernameGroup.Key);
                    foreach (var user in duplicateUsernameGroup.Skip(1))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // valuesIndex counts entries, not tuples, and one user can add several
                        // tuples. After 1000 entries the batch is sent, and both the builder and
                        // the parameter list are reset. Parameter names embed valuesIndex, so
                        // resetting it to 0 lets the next batch reuse names such as @username0_1
                        // without clashing.
                        if (valuesIndex >= batchRenameSize)
                        {
                            await _userDatabase.BatchRenameAsync(values, parameters, cancellationToken);

                            values = new StringBuilder();
                            parameters.Clear();
                            valuesIndex = 0;
                        }

                        // For example, valuesIndex 3 gives the prefix "@username3_". Parameters
                        // @username3_1 to @username3_13 carry the username, and @username3_14
                        // carries the configured domain.
                        string usernameParameterName = $"@username{valuesIndex}_";
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}1", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}2", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}3", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}4", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}5", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}6", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}7", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}8", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}9", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}10", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}11", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}12", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}13", user.Username));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"{usernameParameterName}14", _multitenancySettings.Domain));

                        // First suffix number tried when the user's own tuples are built below.
                        int newStartIndex = 1;

                        // When the directory also knows this username with the same enabled state,
                        // newStartIndex moves past the suffixes the directory already uses. For
                        // example, with "bob (1)" and "bob (2)" present, it ends at 3.
                        if (adUsernames.Contains(user.Username))
                        {
                            ServerUser? matchingAdUser = _windowsUserFinder.Find(_multitenancySettings.Domain, user.Username);
                            if (matchingAdUser != null && matchingAdUser.IsEnabled == user.IsEnabled)
                            {
                                while (adUsernames.Contains($"{user.Username} ({newStartIndex})"))
                                    newStartIndex++;
                            }
                        }

                        // Shared by all iterations over the directory names, so each one that is
                        // matched moves the suffix search on from where the previous match left
                        // it.
                        int originalUsernameIndex = 1;
                        foreach (var possibleAdUser in adUsernames)
                        {
                            var matchingAdUser = _windowsUserFinder.Find(_multitenancySettings.Domain, possibleAdUser);
                            if (matchingAdUser is null)
                                continue;

                            // Directory entries whose enabled state differs from the user's are
                            // ignored.
                            if (matchingAdUser.IsEnabled != user.IsEnabled)
                                continue;

                            // For a "DOMAIN\name" entry, the part after the backslash is compared
                            // with the user's username. On a match, the next unused suffix is
                            // found, newStartIndex and originalUsernameIndex are both set past it,
                            // and the scan of directory names stops. A non-matching entry is
                            // passed over without adding a tuple or advancing valuesIndex.
                            if (matchingAdUser.Username.Contains('\\'))
                            {
                                string? domainNameConflictUsername = matchingAdUser.Username.Split('\\').SkipFirst().FirstOrDefault();
                                if (domainNameConflictUsername != null && domainNameConflictUsername == user.Username)
                                {
                                    for (int i = originalUsernameIndex; i < 10000; i++)
                                    {
                                        if (!adUsernames.Contains(user.Username + $" ({i})"))
                                        {
                                            newStartIndex = i + 1;
                                            originalUsernameIndex = i + 1;
                                            break;
                                        }
                                    }
                                    break;
                                }

                                continue;
                            }

                            // The domain is the part after '@' in a "name@domain" username; a
                            // username without '@' falls back to the configured domain.
                            string adDomain = matchingAdUser.Username.Split('@').SkipFirst().FirstOrDefault() ?? _multitenancySettings.Domain;
                            // Looks for the first unused " (i)" suffix from originalUsernameIndex
                            // up to 9999. It then appends one tuple with flag 1 holding the
                            // username parameters, the directory username and domain parameters,
                            // and the directory user's id, and moves originalUsernameIndex past i.
                            for (int i = originalUsernameIndex; i < 10000; i++)
                            {
                                if (!adUsernames.Contains(user.Username + $" ({i})"))
                                {
                                    // A comma separates tuples; none is written before the first
                                    // tuple of a batch.
                                    if (valuesIndex != 0)
                                        values.Append(',');
                                    string adUsernameParameterName = $"@adUsername{valuesIndex}";
                                    string adDomainParameterName = $"@adDomain{valuesIndex}";
                                    parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(adUsernameParameterName, matchingAdUser.Username));
                                    parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(adDomainParameterName, adDomain));
                                    values.Append($"({usernameParameterName}1,{usernameParameterName}2,{adUsernameParameterName},{adDomainParameterName},{matchingAdUser.UserId}, 1)");

                                    originalUsernameIndex = i + 1;
                                    break;
                                }
                            }

                            // Advanced for each directory name that reaches this point, so the
                            // @adUsername{n} and @adDomain{n} names stay distinct within the
                            // batch.
                            valuesIndex++;
                        }

                        // Finds the first free suffix from newStartIndex up to 9999 and appends
                        // three tuples with flag 0 for the user's own id. Two build their third
                        // value in SQL as username + '\' + username. The third tuple builds it as
                        // username + '@' + the domain parameter. If all suffixes up to 9999 are
                        // taken, nothing is appended for this user.
                        for (int i = newStartIndex; i < 10000; i++)
                        {
                            if (!adUsernames.Contains(user.Username + $" ({i})"))
                            {
                                if (valuesIndex != 0)
                                    values.Append(',');
                                values.Append($"({usernameParameterName}1,{usernameParameterName}2,{usernameParameterName}3+'\\'+{usernameParameterName}4, {usernameParameterName}5, {user.UserId}, 0),");
                                values.Append($"({usernameParameterName}6,{usernameParameterName}7,{usernameParameterName}8+'\\'+{usernameParameterName}9, {usernameParameterName}10, {user.UserId}, 0),");
                                values.Append($"({usernameParameterName}11,{usernameParameterName}12,{usernameParameterName}13+'@'+{usernameParameterName}14,{usernameParameterName}14, {user.UserId}, 0)");
                                break;
                            }
                        }

                        // Advanced once per user whether or not tuples were appended, so the next
                        // user gets a new parameter prefix.
                        valuesIndex++;
                    }

                    // Sends whatever is left of the group's batch; an empty builder means there is
                    // nothing to send.
                    if (values.Length > 0)
                        await _userDatabase.BatchRenameAsync(values, parameters, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Sources are processed one after another, each under its own lock. A result whose User is
        /// null is dropped, so the returned array can be shorter than the input and its positions
        /// do not line up with the sources.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(
            IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken)
        {
            List<ServerUser?> users = new();

            foreach (var userSource in userSources)
                users.Add((await GetOrCreateUserAsync(userSource, cancellationToken)).User);

            return [.. users.WhereNotNull()];
        }

        /// <summary>
        /// Failures are reported in the result rather than thrown: the outer catch turns any
        /// exception into a GetOrCreateUserFailed error. This includes cancellation while waiting
        /// for the lock and exceptions from CreateUserAsync.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
            IUserSource userSource,
            CancellationToken cancellationToken)
        {
            try
            {
                // Validates an already stored user against the edit-user settings. A null user
                // throws, and the outer catch turns that into an error result. A validation
                // failure becomes an error that shows the username only in its sanitized display
                // form.
                async Task<Error?> validateExistingUserAsync(ServerUser existingUser)
                {
                    var userException = await _globalAppSettings.EditUserSettings.ValidateAsync(
                        existingUser ?? throw new NullReferenceException("Attempt to use a null user"),
                        _multitenancySettings,
                        _userDatabase,
                        cancellationToken);

                    if (userException != null)
                    {
                        return
                            new Error(
                                "UpdateUserWithSanitizedUsernameFailed",
                                $"Failed to update existing user {userSource.Username.SanitizeUsernameForPublicDisplay(_multitenancySettings.Domain)} because {userException.ErrorMessage}",
                                userException);
                    }

                    return null;
                }

                // The lock covers both lookup and creation, so a second caller with the same
                // source waits and then finds the user the first caller created.
                using (var key = await _getOrCreateUserLock.LockAsync(userSource, cancellationToken))
                {
                    // When the source carries an id, the lookup is by id only. If no row has that
                    // id, a new user is created from the source, with the source's id passed on to
                    // it. Lookup by username is not tried in this branch.
                    if (userSource.UserId != null)
                    {
                        var existingUser = await _userDatabase.TryGetAsync(
                            userSource.UserId.Value,
                            cancellationToken);

                        if (existingUser != null)
                        {
                            var error = await validateExistingUserAsync(existingUser);
                            if (error != null)
                                return GetOrCreateUserResult.NewError(error);

                            return new GetOrCreateUserResult(existingUser);
                        }

                        // Existing user with a specified ID is not present any more.
                        var createdUserForUserId = await CreateUserAsync(userSource, cancellationToken);

                        return new GetOrCreateUserResult(createdUserForUserId);
                    }

                    // Without an id, the lookup is by username, and a user is created only when
                    // none is found.
                    var existingUserWithNullUserId = await _userDatabase.TryGetAsync(
                        userSource.Username,
                        cancellationToken);

                    if (existingUserWithNullUserId != null)
                    {
                        var error = await validateExistingUserAsync(existingUserWithNullUserId);

                        if (error != null)
                            return GetOrCreateUserResult.NewError(error);

                        return new GetOrCreateUserResult(existingUserWithNullUserId);
                    }

                    // Existing user with the same username is not present 
                    var createdUserForUsername = await CreateUserAsync(userSource, cancellationToken);

                    return new GetOrCreateUserResult(createdUserForUsername);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, $"Failed to create or get the user {userSource.Username.SanitizeUsernameForPublicDisplay(_multitenancySettings.Domain)} >> {exception.Message}");
                return GetOrCreateUserResult.NewError(new Error("GetOrCreateUserFailed", "Failed to create or get the user", exception));
            }
        }

        /// <summary>
        /// Uses the same id-first rule as GetOrCreateUserAsync but never creates a user, takes no
        /// lock and does no validation; it returns null when nothing matches.
        /// </summary>
        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            if (userSource.UserId != null)
                return await _userDatabase.TryGetAsync(userSource.UserId.Value, cancellationToken);

            return await _userDatabase.TryGetAsync(userSource.Username, cancellationToken);
        }

        /// <summary>
        /// Builds a user with the domain-sanitized username and validates it; a validation failure
        /// is thrown as an exception. It then inserts the user. A duplicate-key failure means
        /// another caller stored the same username first, so that stored user is returned. Every
        /// exception except DevelopmentException is logged with the sanitized username and
        /// rethrown.
        /// </summary>
        public async Task<ServerUser> CreateUserAsync(
            IUserSource manicTimeUser,
            CancellationToken cancellationToken)
        {
            try
            {
                var user =
                    new ServerUser(
                        WindowsUsernameHelpers.BuildSanitizedUsername(
                            manicTimeUser.Username,
                            _multitenancySettings.Domain),
                        userId: manicTimeUser.UserId,
                        browserAndApiTokenGenerator: _tokenGenerator);

                var userException =
                    await _globalAppSettings.EditUserSettings.ValidateAsync(
                        user,
                        _multitenancySettings,
                        _userDatabase,
                        cancellationToken);

                if (userException != null)
                {
                    throw new Exception(
                        $"Failed to create or get the user with sanitized username because {userException.ErrorMessage}");
                }

                ServerUser? createdUser = null;
                try
                {
                    createdUser = await _userDatabase.CreateAsync(user, cancellationToken);
                }
                catch (Microsoft.Data.SqlClient.SqlException exception)
                when (IsDuplicateKeyViolation(exception))
                {
                    // The lookup uses the sanitized username that was being inserted, not the raw
                    // source username.
                    var existingUser = await _userDatabase.TryGetAsync(
                        user.Username,
                        cancellationToken);

                    if (existingUser != null)
                        return existingUser;

                    throw new Exception(
                        $"Couldn't get existing user after creation failed. {exception.Message}",
                        exception);
                }

                // Guards against CreateAsync returning null so that callers never receive a null
                // user.
                if (createdUser is null)
                {
                    throw new Exception("User creation returned no user.");
                }

                return createdUser;
            }
            catch (Exception exception)
            when (exception is not DevelopmentException)
            {
                _logger.LogError(
                    exception,
                    "Failed to create user {Username}: {Message}",
                    manicTimeUser.Username.SanitizeUsernameForPublicDisplay(_multitenancySettings.Domain),
                    exception.Message);

                throw;
            }
        }

        /// <summary>
        /// Only SqlException number 2601 counts here; any other SqlException reaches the outer
        /// catch in CreateUserAsync, where it is logged and rethrown.
        /// </summary>
        private static bool IsDuplicateKeyViolation(Microsoft.Data.SqlClient.SqlException exception)
        {
            return exception.Number == 2601;
        }

        /// <summary>
        /// Resets the failed access count and saves the user; returns null without writing when no
        /// user matches the source.
        /// </summary>
        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var serverUser = await GetAsync(user, cancellationToken);
            if (serverUser is null)
                return null;

            serverUser.ResetAccessFailedCount();

            return await _userDatabase.AssignAsync(serverUser, cancellationToken);
        }

        /// <summary>
        /// Locks the account and saves it, with the same lookup rules and null result as
        /// UnlockUserAsync.
        /// </summary>
        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var serverUser = await GetAsync(user, cancellationToken);
            if (serverUser is null)
                return null;

            serverUser.LockAccount();

            return await _userDatabase.AssignAsync(serverUser, cancellationToken);
        }

        /// <summary>
        /// Returns null for an unknown user. When the stored team already equals the requested one,
        /// including when both are null, the user is returned without a database write.
        /// </summary>
        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            var serverUser = await _userDatabase.TryGetAsync(userId, cancellationToken);
            if (serverUser is null)
                return null;

            if (primaryTeamId.HasValue)
            {
                if (serverUser.PrimaryTeamId == primaryTeamId.Value)
                    return serverUser;
            }
            else
            {
                if (serverUser.PrimaryTeamId is null)
                    return serverUser;
            }

            if (primaryTeamId != null)
            {
                // A requested team must exist; otherwise an exception is thrown, and the user is
                // not changed.
                var primaryTeam = await _teamDatabase.GetAsync(primaryTeamId.Value, cancellationToken);

                if (primaryTeam == null)
                    throw new Exception($"Failed to assign team with id {primaryTeamId} - team doesn't exist.");

                serverUser.PrimaryTeamId = primaryTeam.Id;
            }
            else
            {
                serverUser.PrimaryTeamId = null;
            }

            return await _userDatabase.AssignAsync(serverUser, cancellationToken);
        }
    }
}

/*
 * Keeps each user's primary team valid against team rules. The updater walks all users and all
 * teams, ordered by id, and saves a new primary team only when the current one no longer
 * qualifies. The scheduler wraps the updater in a one-shot timer that a later Schedule call
 * replaces. Runs are chained so they never overlap, and one shared lock guards the timer, the
 * chain and the stopping flag. StopAsync cancels the token passed to the updater and waits for the
 * chain to finish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    /// <summary>
    /// Gives each user a primary team that the user may have: the current one while it still
    /// qualifies, else the first team (by id) that does, else none.
    /// </summary>
    public class PrimaryTeamUpdater
    {
        private readonly IUserDatabase _userDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly IUserService _userService;

        public PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, IUserService userService)
        {
            _userDatabase = userDatabase;
            _teamDatabase = teamDatabase;
            _userService = userService;
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            // Ordering by Id makes "first allowed team" mean the lowest allowed id.
            var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(a => a.Id).ToArray();
            foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            {
                var allowed = teams.Where(a => a.CanBePrimaryTeamForUser(user.UserId)).ToArray();
                // If teams 3 and 7 are allowed and the user has 7, it stays 7. If the user has 9,
                // which is no longer allowed, it becomes 3. If no team is allowed, it becomes
                // null.
                var primaryTeamId = allowed.Any(a => a.Id == user.PrimaryTeamId) ? user.PrimaryTeamId : allowed.FirstOrDefault()?.Id;
                // Only a changed value is saved, so a user whose team still qualifies causes no
                // write.
                if (primaryTeamId != user.PrimaryTeamId)
                {
                    await _userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Runs the primary team update once after the delay of the latest Schedule call, one run at a
    /// time; after StopAsync nothing more runs.
    /// </summary>
    public class PrimaryTeamUpdaterScheduler
    {
        private readonly PrimaryTeamUpdater _primaryTeamUpdater;
        private readonly TimeProvider _timeProvider;
        private readonly object _syncRoot = new();
        private readonly CancellationTokenSource _stopping = new();
        private ITimer? _timer;
        private Task _running = Task.CompletedTask;

        public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, TimeProvider timeProvider)
        {
            _primaryTeamUpdater = primaryTeamUpdater;
            _timeProvider = timeProvider;
        }

        /// <summary>
        /// Each call replaces the pending timer. Schedule(5s) followed by Schedule(5s) two seconds
        /// later gives a single run, about seven seconds after the first call. Calls after
        /// StopAsync are ignored.
        /// </summary>
        public void Schedule(TimeSpan delay)
        {
            lock (_syncRoot)
            {
                if (!_stopping.IsCancellationRequested)
                {
                    _timer?.Dispose();
                    // Timeout.InfiniteTimeSpan as the period makes the timer fire only once.
                    _timer = _timeProvider.CreateTimer(_ => Run(), null, delay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// The chain is captured under the lock after cancelling, and Run adds nothing once
        /// cancelled. Awaiting this task therefore covers every run that can still happen.
        /// </summary>
        public async Task StopAsync()
        {
            Task running;
            lock (_syncRoot)
            {
                _stopping.Cancel();
                _timer?.Dispose();
                running = _running;
            }
            await running.ConfigureAwait(false);
        }

        private void Run()
        {
            lock (_syncRoot)
            {
                if (!_stopping.IsCancellationRequested)
                {
                    // Each run is chained after the previous one, so an update never overlaps
                    // another. ContinueWith starts even when the previous task failed, and Unwrap
                    // makes _running complete when the inner UpdateAsync completes.
                    _running = _running.ContinueWith(_ => UpdateAsync(), TaskScheduler.Default).Unwrap();
                }
            }
        }

        private async Task UpdateAsync()
        {
            try
            {
                await _primaryTeamUpdater.UpdateAsync(_stopping.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Every exception is caught, so the chain never faults. Errors are logged only
                // while not stopping, which keeps cancellation during StopAsync out of the log.
                if (!_stopping.IsCancellationRequested)
                {
                    Shared.Logging.ApplicationLog.WriteError(ex);
                }
            }
        }
    }
}

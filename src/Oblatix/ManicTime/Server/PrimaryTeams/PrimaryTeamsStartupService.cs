using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

#nullable enable

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public class PrimaryTeamsStartupService : IStartupService
    {
        private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
        private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

        public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
        {
            _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
            _primaryTeamSavedObserver = primaryTeamSavedObserver;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The first update is scheduled ten seconds after startup, before save events start
            // scheduling their own.
            _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
            _primaryTeamSavedObserver.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        /// <summary>
        /// The observer is stopped first so that no new saves schedule work while the scheduler is
        /// shutting down.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _primaryTeamSavedObserver.Stop();
            await _primaryTeamUpdaterScheduler.StopAsync();
        }
    }
}

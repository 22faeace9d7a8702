using System;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

#nullable enable

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public class PrimaryTeamSavedObserver
    {
        private readonly IObservable<TeamSaved> _teamSavedObservable;
        private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
        private IDisposable? _subscription;

        public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
        {
            _teamSavedObservable = teamSavedObservable;
            _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        }

        /// <summary>
        /// Calling Start again while already subscribed does nothing, so there is never more than
        /// one subscription.
        /// </summary>
        public void Start()
        {
            if (_subscription != null)
            {
                return;
            }

            // Handling moves to the task pool so the thread that saved the team is not held up.
            // Each save asks for an update one second later.
            _subscription = _teamSavedObservable
                .ObserveOn(Schedulers.TaskPool)
                .Subscribe(a => { _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)); });
        }

        public void Stop()
        {
            _subscription?.Dispose();
            _subscription = null;
        }
    }
}

/*
 * Stores teams in the document store and announces every completed save on an Rx subject, so
 * subscribers learn of saved teams without polling.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams
{
	public record TeamMember(int UserId, int? EnvironmentId);

	public record Team(int Id, string Name, TeamMember[] Members)
	{
		/// <summary>
		/// Returns a new team without any member entry for that user, whatever its environment. An
		/// unknown user id gives a copy with the same members.
		/// </summary>
		public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
	}

	public record TeamSaved(Team Team);

	/// <summary>
	/// Teams, one document each, keyed by team id. Each save is published to Saved.
	/// </summary>
	public class TeamDatabase
	{
		public const string Collection = "Teams";

		private readonly DocumentDatabase _documentDatabase;
		private readonly Subject<TeamSaved> _saved = new();

		public TeamDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		public IObservable<TeamSaved> Saved => _saved;

		public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => _documentDatabase.GetAllAsync<Team>(Collection, cancellationToken);

		public Task<Team?> GetAsync(int teamId, CancellationToken cancellationToken) => _documentDatabase.GetAsync<Team>(Collection, teamId.ToString(), cancellationToken);

		public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
		{
			await _documentDatabase.SaveAsync(Collection, team.Id.ToString(), team, cancellationToken).ConfigureAwait(false);
			// Subscribers run synchronously here, after the document is written. A failed write
			// notifies no one, and a subscriber that throws makes SaveAsync fail although the team
			// is already saved.
			_saved.OnNext(new TeamSaved(team));
			return team;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamAggregationExtensions
    {
        /// <summary>
        /// A user with no primary team id, or an id missing from teamById, maps to null, and that
        /// item is left out.
        /// </summary>
        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
        {
            return source.GroupByPrimaryTeam(a =>
            {
                var user = getUser(a);
                if (user?.PrimaryTeamId != null)
                {
                    // GetValueOrDefault returns null for an unknown id instead of throwing.
                    return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
                }

                return null;
            });
        }

        /// <summary>
        /// Items whose team resolves to null are dropped. Groups use Team's own equality, so equal
        /// team objects share one group.
        /// </summary>
        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team> getPrimaryTeam)
        {
            return source
                .Select(a => new { Item = a, Team = getPrimaryTeam(a) })
                .Where(a => a.Team != null)
                .GroupBy(a => a.Team, a => a.Item);
        }
    }
}

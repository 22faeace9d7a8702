/*
 * Builds an error message for a timeline. When the timeline can be looked up, the message includes
 * the key, the owner's display name, the device name and the schema type name; otherwise it falls
 * back to the bare key. Lookup failures are logged and turned into null, so they never escape from
 * message building.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
	public class ErrorHelper
	{
	    private readonly ITimelineService _timelineService;
	    private readonly IUserDatabase _userDatabase;

	    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
	    {
	        _timelineService = timelineService;
	        _userDatabase = userDatabase;
	    }
		public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
		{
            var timelineDisplayNameData = await GetTimelineDisplayNameDataAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			// A null tuple means the timeline was missing or the lookup threw. Both forms put the
			// exception's full ToString text last.
			return timelineDisplayNameData == null ? 
                $"Error on timeline {timelineKey}. {ex}" : 
			    $"Error on timeline {timelineDisplayNameData.Item1}, {timelineDisplayNameData.Item2}, {timelineDisplayNameData.Item3}, {timelineDisplayNameData.Item4}. {ex}";
		}
		private async Task<Tuple<string, string, string, string>> GetTimelineDisplayNameDataAsync(string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			    if (timeline == null)
			    {
			        return null;
			    }
                var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerUserId).ConfigureAwait(false);
			    // SingleOrDefault gives null when no user is returned, which becomes an empty
			    // name. It throws when there is more than one user, and the catch below logs that
			    // and returns null.
			    var ownerUser = users.SingleOrDefault();
				return Tuple.Create(timelineKey, (ownerUser == null ? "" : ownerUser.DisplayName), timeline.GetDeviceDisplayName(null), timeline.Schema.Type.Name);
			}
			catch(Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return null;
			}
		}
	}
}

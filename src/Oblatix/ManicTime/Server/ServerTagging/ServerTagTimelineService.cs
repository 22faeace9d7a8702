using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging
{
	/// <summary>
	/// Each user's server tag timeline: the user's timeline of the server tags schema type.
	/// </summary>
	public class ServerTagTimelineService
	{
		public const string SchemaTypeName = "ServerTags";

		private readonly ITimelineService _timelineService;

		public ServerTagTimelineService(ITimelineService timelineService)
		{
			_timelineService = timelineService;
		}

		public async Task<Timeline?> GetServerTagTimelineAsync(int? ownerUserId, CancellationToken cancellationToken) =>
			(await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
				.FirstOrDefault(a => a.OwnerUserId == ownerUserId && a.Schema.Type.Name == SchemaTypeName);
	}
}

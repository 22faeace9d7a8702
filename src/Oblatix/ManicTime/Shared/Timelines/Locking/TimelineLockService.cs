using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking
{
	/// <summary>
	/// One update at a time on a timeline; a wait longer than the timeout is cancelled.
	/// </summary>
	public class TimelineLockService
	{
		private readonly AsyncLockWithKey _locks = new(true);

		public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
		{
			using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeoutSource.CancelAfter(timeout);
			return await _locks.LockAsync(timelineKey, timeoutSource.Token).ConfigureAwait(false);
		}
	}
}

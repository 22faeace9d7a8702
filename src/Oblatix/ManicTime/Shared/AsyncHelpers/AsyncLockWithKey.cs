/*
 * Hands out one SemaphoreSlim per key, so callers with different keys run in parallel while
 * callers with the same key wait in turn.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
	/// <summary>
	/// One asynchronous lock for each key; callers with different keys don't wait for each other.
	/// </summary>
	public class AsyncLockWithKey
	{
		/// <summary>
		/// Users counts the callers that hold or are waiting on the key's semaphore.
		/// </summary>
		private readonly Dictionary<object, (SemaphoreSlim Semaphore, int Users)> _locks;
		private readonly bool _removeUnused;

		public AsyncLockWithKey(bool removeUnused)
		{
			_removeUnused = removeUnused;
			_locks = new();
		}

		public async Task<IDisposable> LockAsync(object key, CancellationToken cancellationToken)
		{
			SemaphoreSlim semaphore;
			lock (_locks)
			{
				var entry = _locks.TryGetValue(key, out var found) ? found : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
				// The count is raised under the dictionary lock before waiting, so Leave never
				// removes an entry while someone still waits on it.
				_locks[key] = (entry.Semaphore, entry.Users + 1);
				semaphore = entry.Semaphore;
			}
			try
			{
				await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
			}
			catch
			{
				// A cancelled or failed wait gives back the count without releasing, because the
				// semaphore was never taken.
				Leave(key);
				throw;
			}
			return Disposable.Create(() =>
			{
				semaphore.Release();
				Leave(key);
			});
		}

		private void Leave(object key)
		{
			lock (_locks)
			{
				var entry = _locks[key];
				// With removeUnused false, entries stay in the dictionary after reaching zero
				// users and are reused later.
				if (entry.Users == 1 && _removeUnused)
				{
					_locks.Remove(key);
				}
				else
				{
					_locks[key] = (entry.Semaphore, entry.Users - 1);
				}
			}
		}
	}
}

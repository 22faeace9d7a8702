/*
 * Holds a fixed copy of the services, taken at construction, and drives their start and stop
 * calls. Starting logs each result under the service's type name, while stopping gives all
 * services one shared deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices
{
	public interface IStartupService
	{
		Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

		Task StopAsync(CancellationToken cancellationToken);
	}

	public enum StartupServiceStartResult
	{
		Success
	}

	/// <summary>
	/// Starts every registered startup service in order, and stops them in reverse order.
	/// </summary>
	public class StartupServiceController
	{
		private readonly IStartupService[] _services;

		public StartupServiceController(IEnumerable<IStartupService> services)
		{
			_services = services.ToArray();
		}

		public async Task StartAllServicesAsync(CancellationToken cancellationToken)
		{
			foreach (var service in _services)
			{
				// An exception here propagates, and the services after this one are never started.
				var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
				ApplicationLog.WriteInfo("Started {0}: {1}", service.GetType().Name, result);
			}
		}

		public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			// One token serves every stop. It fires on caller cancellation or once the timeout has
			// passed since this point, so slow early stops leave less time for later ones. A
			// failing stop is logged, and the next service is still stopped.
			using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeoutSource.CancelAfter(timeout);
			foreach (var service in _services.Reverse())
			{
				try
				{
					await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
				}
			}
		}
	}
}

/*
 * Controls the server's lifetime. Initialize prepares directories and settings, builds the service
 * provider, resolves the startup service controller and the web host, and may start them. Start
 * runs the startup services before the web host, and Stop shuts down the host, then the services,
 * then the profiler. Initialize must run before Start, since Start uses the fields it sets. Each
 * Stop step is wrapped on its own, so one failure does not skip the rest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
	public class WebHostController
	{
	    private readonly GlobalAppSettings _appSettings;
		private readonly FileLoggerWriter _fileLoggerWriter;
		/// <summary>
		/// Supplies the elapsed application time that is passed to the profiler when it is stopped.
		/// </summary>
		private readonly Func<TimeSpan> _getAppTime;
	    private IServiceProvider _serviceProvider;
	    private IWebHost _webHost;
		private StartupServiceController _startupServiceController;

		public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
		{
			_appSettings = appSettings;
			_fileLoggerWriter = fileLoggerWriter;
			_getAppTime = getAppTime;
		}

		public void Stop(string reason)
		{
			try
			{
				using (Profiler.NewTask("WebHostController.Stop"))
				{
					// With no web host, only the stopping message is logged, and the following
					// steps still run.
					ExecuteAndLogError(() =>
					{
					    if (_webHost == null)
					    {
					        ApplicationLog.WriteInfo($"Stopping server ({reason})...");
					        return;
					    }
					    _webHost.Stop(reason);
					});
					ExecuteAndLogError(() =>
					{
					    // The field is cleared only when the host is disposable; otherwise it
					    // keeps its reference.
					    if (_webHost is IDisposable disposable)
					    {
					        disposable.Dispose();
					        _webHost = null;
					    }
					});
				    ExecuteAndLogError(() =>
				    {
				        // The three-minute token bounds the wait, and the one-minute value is
				        // passed to the controller. With no controller, the null-conditional skips
				        // both the call and the wait. A cancelled wait throws, and that exception
				        // is logged.
				        var cancellationTokenSource = new CancellationTokenSource();
				        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
				        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token)
				                                .Wait(cancellationTokenSource.Token);
				    });
				}
			    ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
			}
			finally
			{
			    // The stopped message is written even if something throws outside the guarded
			    // steps.
			    ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
			}
		}

		/// <summary>
		/// Logs and swallows any exception, so the caller goes on to its next step.
		/// </summary>
		private void ExecuteAndLogError(Action a)
		{
		    try
		    {
		        a();
		    }
		    catch (Exception ex)
		    {
		        ApplicationLog.WriteError(ex);
		    }
		}

		public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
		{
		    // A second call throws once the service provider has been set.
		    if (_serviceProvider != null)
		    {
		        throw new InvalidOperationException("Already initialized.");
		    }
			// Makes relative paths resolve against the main assembly's folder for the steps that
			// follow.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				WindowsServiceHelper.Initialize(_appSettings);
			}
			FileServer.Initialize(_appSettings);
		    // One settings snapshot supplies the data directory, the logs directory and the
		    // minimum activity date for this call.
		    var snapshot = _appSettings.GetSnapshot();
			EnsureDirectoryExists(snapshot.DataDir());
			EnsureDirectoryExists(snapshot.LogsDir());
			try
			{
				ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
                // The default provider names are set before the container is built, so they are in
                // place during configuration.
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
				ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
			    _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
				_startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
				_webHost = _serviceProvider.GetRequiredService<IWebHost>();
				_webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
				// When start is false this returns null, and the caller has to call Start later.
				return start ? Start(CancellationToken.None) : null;
			}
			finally
			{
				// These lines are in the finally block, so they log even when configuration or
				// starting throws.
				ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
			    var minActivityDate = snapshot.MinActivityDate();
			    if (minActivityDate.HasValue)
			    {
			        // Invariant culture keeps the logged date format the same whatever the
			        // machine's locale.
			        ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			    }
			}
		}

		/// <summary>
		/// Starts the startup services and then the web host; gives the URL, or null when the host did not start.
		/// </summary>
		public string Start(CancellationToken cancellationToken)
		{
			// Blocks until the startup services finish starting. If the token is cancelled, Wait
			// throws and the web host is never started.
			_startupServiceController.StartAllServicesAsync(cancellationToken).Wait(cancellationToken);
			return _webHost.Start() ? _webHost.Url : null;
		}

		public void Shutdown()
		{
			ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
		}

	    private static void EnsureDirectoryExists(string dir)
	    {
	        if (!Directory.Exists(dir))
	        {
	            Console.WriteLine("Creating directory: {0}", dir);
	            Directory.CreateDirectory(dir);
	        }
	    }
	}
}

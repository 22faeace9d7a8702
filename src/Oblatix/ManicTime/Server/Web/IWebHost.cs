/*
 * Runs the server's web endpoints on a generic host using Kestrel. Initialize must be called
 * before Start. Start logs a failure and returns false instead of throwing, Stop blocks until
 * shutdown completes, and Dispose releases the host.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web
{
	public interface IWebHost
	{
		string Url { get; }

		void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

		bool Start();

		void Stop(string reason);
	}

	/// <summary>
	/// The Kestrel web host. Its services live in a child scope of the server's container, so
	/// controllers get the server's services, and it listens on the URL from settings.
	/// </summary>
	public class AspNetCoreWebHost : IWebHost, IDisposable
	{
		private readonly IContainer _container;
		private readonly GlobalAppSettings _appSettings;
		private IHost? _host;

		public AspNetCoreWebHost(IContainer container, GlobalAppSettings appSettings)
		{
			_container = container;
			_appSettings = appSettings;
		}

		/// <summary>
		/// Null until Initialize sets it.
		/// </summary>
		public string Url { get; private set; } = null!;

		public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
		{
			// The snapshot is read once, so settings changed after Initialize never reach the
			// host.
			var snapshot = _appSettings.GetSnapshot();
			Url = snapshot.Get<string>("web.url") ?? "http://127.0.0.1:8080";
			// With the Autofac child-scope factory, the host's services resolve from a child scope
			// of _container, so the server's registrations are visible together with the host's
			// own.
			_host = new HostBuilder()
				.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_container))
				.ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
				.ConfigureWebHost(web => web
					.UseKestrel()
					.UseUrls(Url)
					.ConfigureServices(services =>
					{
						services.AddEncryptedKeyRepository(_container);
						// Registers the sampling settings from the snapshot, or default ones, as
						// IOptions.
						services.AddSingleton(Options.Create(snapshot.Get<AppInsightsSamplingSettings>("appInsights.sampling") ?? new AppInsightsSamplingSettings()));
						// Adds each assembly as an application part so its controllers are
						// discovered; the fold starts from the AddMvcCore builder.
						additionalControllerAssemblies.Aggregate(services.AddMvcCore(), (mvc, assembly) => mvc.AddApplicationPart(assembly));
					})
					.UseStartup<TStartup>())
				.Build();
		}

		public bool Start()
		{
			try
			{
				// If Initialize was never called, the resulting exception is also caught and
				// logged, and Start returns false.
				_host!.Start();
				return true;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return false;
			}
		}

		public void Stop(string reason)
		{
			ApplicationLog.WriteInfo($"Stopping server ({reason})...");
			// Blocks until the host has stopped; does nothing before Initialize.
			_host?.StopAsync().GetAwaiter().GetResult();
		}

		public void Dispose()
		{
			_host?.Dispose();
		}
	}
}

/*
 * Builds the server's dependency injection container from the global settings and start arguments.
 * Console logging is put into a Microsoft ServiceCollection and copied into an Autofac builder;
 * the settings, the system clock, the web host, the databases and the services are then
 * registered, nearly all as single instances. Configure also sets the process-wide SQL Server
 * connection string as a side effect. Code that reads ConnectionStringHelper therefore sees an
 * empty string until Configure has run. The container registers itself, and the result is wrapped
 * as an IServiceProvider.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server
{
	/// <summary>
	/// Builds the server's container from its settings and start arguments.
	/// </summary>
	public class AutofacConfiguratorFactory
	{
		private readonly GlobalAppSettings _appSettings;
		private readonly ServerStartupArguments _startupArguments;

		private AutofacConfiguratorFactory(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
		{
			_appSettings = appSettings;
			_startupArguments = startupArguments;
		}

		/// <summary>
		/// The constructor is private, so instances come only from here. Each Configure call builds
		/// a new container from the two kept values.
		/// </summary>
		public static AutofacConfiguratorFactory Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) => new(appSettings, startupArguments);

		public IServiceProvider Configure()
		{
			var services = new ServiceCollection();
			// Logging goes into the ServiceCollection and Populate copies it into Autofac, so
			// ILogger<T> can be resolved by the types registered below. Registrations added after
			// Populate become the default for any service the collection also has, because Autofac
			// uses the last registration.
			services.AddLogging(logging => logging.AddConsole());
			var builder = new ContainerBuilder();
			builder.Populate(services);
			builder.RegisterInstance(_appSettings);
			builder.RegisterInstance(_startupArguments);
			// This registration is not SingleInstance, so each resolution calls GetSnapshot again.
			// Settings changed after startup are therefore seen by later resolutions, while the
			// GlobalAppSettings instance itself stays one object.
			builder.Register(_ => _appSettings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
			// Registered as an instance so that TimeProvider can be injected, as
			// PrimaryTeamUpdaterScheduler does for its timers; a test container could supply
			// another clock here.
			builder.RegisterInstance(TimeProvider.System);
			builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
			builder.RegisterType<HttpContextAuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>();
			builder.RegisterType<AspNetCoreWebHost>().As<IWebHost>().SingleInstance();
			builder.RegisterType<StartupServiceController>().SingleInstance();
			// This is one of two IStartupService registrations; the other is
			// PrimaryTeamsStartupService below. Resolving IEnumerable<IStartupService> yields
			// both, in registration order.
			builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
			builder.RegisterType<DocumentDatabase>().SingleInstance();
			builder.RegisterType<FileXmlRepository>().SingleInstance();
			builder.RegisterType<LicenseDataProvider>().SingleInstance();
			builder.RegisterType<LicenseLoader>().SingleInstance();
			builder.RegisterType<LicenseWriter>().SingleInstance();
			builder.RegisterType<DocumentVersionHasher>().SingleInstance();
			builder.RegisterType<HashedWebCatApiKeyProvider>().SingleInstance();
			builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
			// The provider is picked on first resolution from the snapshot taken at that moment.
			// Because the registration is SingleInstance, a later change to the multitenancy
			// setting does not switch providers until a new container is built.
			builder.Register(c => _appSettings.GetSnapshot().MultitenancyEnabled()
				? (IWebCatApiKeyProvider)c.Resolve<CloudWebCatApiKeyProvider>()
				: c.Resolve<HashedWebCatApiKeyProvider>()).As<IWebCatApiKeyProvider>().SingleInstance();
			// The setting is read once, here. A missing value becomes "", so the static connection
			// string is never null.
			ConnectionStringHelper.ConnectionString = _appSettings.GetSnapshot().Get<string>("sqlServer.connectionString") ?? "";
			builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
			builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
			builder.RegisterType<TeamDatabase>().SingleInstance();
			builder.RegisterType<ServerRoleDatabase>().SingleInstance();
			builder.RegisterType<LeaveService>().SingleInstance();
			builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
			builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
			builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
			builder.RegisterType<NotificationService>().SingleInstance();
			builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
			builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
			builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
			builder.RegisterType<PasswordHasher>().SingleInstance();
			builder.RegisterType<TokenGenerator>().SingleInstance();
			builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
			builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
			builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
			builder.RegisterType<ServerTagTimelineService>().SingleInstance();
			builder.RegisterType<TagImportService>().SingleInstance();
			builder.RegisterType<TimelineLockService>().SingleInstance();
			builder.RegisterType<ErrorHelper>().SingleInstance();
			builder.RegisterModule<MyTimelinesModule>();
			// Exposes the Saved stream of the single TeamDatabase under IObservable<TeamSaved>, so
			// consumers can subscribe to team saves without taking a TeamDatabase dependency.
			builder.Register(c => c.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
			builder.RegisterPrimaryTeams();
			builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
			builder.RegisterActiveDirectory();
			// The lambda captures this variable, not its current null value. Resolving IContainer
			// therefore returns the built container, assigned on the next line. ExternallyOwned
			// stops the container from disposing itself when it is disposed.
			IContainer container = null!;
			builder.Register(_ => container).As<IContainer>().ExternallyOwned();
			container = builder.Build();
			// Callers get the Microsoft IServiceProvider view; the container it wraps is disposed
			// through this provider.
			return new AutofacServiceProvider(container);
		}
	}
}

using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamsConfigurationExtensions
    {
        public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
        {
            // All three are singletons, so the observer, the startup service and team saves share
            // one scheduler.
            builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
            builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
            builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();
            return builder;
        }
    }
}

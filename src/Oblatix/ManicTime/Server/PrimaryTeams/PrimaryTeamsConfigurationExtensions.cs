using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        // Single instances let the observer, startup service and updater share one scheduler.
        builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();
        return builder;
    }
}

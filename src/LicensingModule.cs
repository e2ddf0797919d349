/*
 * Registers the file license provider and status service as Autofac singletons, exposing the
 * service only as LicenseDataProvider.
 */
using Autofac;

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterType<FileLicenseProvider>()
            .SingleInstance();

        builder
            .RegisterType<LicenseStatusService>()
            .As<LicenseDataProvider>()
            .SingleInstance();
    }
}

/*
 * Registers the Windows Active Directory API as one shared IActiveDirectoryApi, but only on
 * Windows; other hosts get no registration.
 */
using System;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
	public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
	{
		if (OperatingSystem.IsWindows())
		{
			builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
		}

		return builder;
	}
}

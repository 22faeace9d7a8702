/*
 * Registers WindowsActiveDirectoryApi as the one shared IActiveDirectoryApi, but only on Windows;
 * elsewhere it adds nothing and just returns the builder.
 */
using System;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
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
}

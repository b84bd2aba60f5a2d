/*
 * Registers the .NET Framework robot's services on top of the core robot services and exposes two
 * of them as IPC endpoints. `AddFrameworkRobotServices` builds the dependency container, and the
 * two `ServiceHostBuilder` extensions publish the attended and settings contracts. Both endpoint
 * contracts resolve to singletons registered here, so a host that serves them needs
 * `AddFrameworkRobotServices` applied to its container.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Robot.Activities.Api;
using UiPath.Service.Api;
using UiPath.Service.Client;
using UiPath.Service.Core;
using UiPath.Service.Impl;
using UiPath.Service.Interfaces;

namespace UiPath.Service
{
    public static class FrameworkRobotServices
    {
        public static IServiceCollection AddFrameworkRobotServices(this IServiceCollection services)
        {
            return services.AddCoreRobotServices()
                .AddHostedSingleton<IAttendedService, AttendedService>()
                .AddSingleton<IProjectInstaller, ProjectInstaller>()
                .AddSingleton<INetFrameworkPackageService, NetFrameworkPackageService>()
                .AddSingleton<IPackageService>(col => col.GetRequiredService<INetFrameworkPackageService>())
                .AddSingleton<IExecutorFactory, NetFrameworkExecutorFactory>()
                .AddSingleton<ILocalLicenseService, LocalLicenseService>()
                .AddSingleton<UserServiceManager>()
                .AddSingleton<ISettingsOperations, SettingsOperations>()
                ;
        }
        public static CoreIpc.ServiceHostBuilder AddAttendedServiceEndpoint(this CoreIpc.ServiceHostBuilder host)
        {
            // The attended contract is registered together with `IAttendedEvents` as its second
            // type argument, unlike the settings endpoint below, which names only its contract.
            return host.AddEndpoint<IAttendedService, IAttendedEvents>();
        }
        public static CoreIpc.ServiceHostBuilder AddSettingsEndpoint(this CoreIpc.ServiceHostBuilder host)
        {
            return host.AddEndpoint<ISettingsOperations>();
        }
    }
}

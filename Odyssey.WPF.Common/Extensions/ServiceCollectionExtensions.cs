/*
 * Registers the shared services in the app's container, each as a singleton, so every consumer
 * gets one instance for the app's lifetime. The log and data database services receive the app
 * type string through factories.
 */
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Auth;
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.Services.Navigation;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Services.System;

namespace Odyssey.WPF.Common.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 앱 공통 서비스를 싱글톤으로 등록한다. appType ("teacher" 등) 이 로그·Data DB 폴더를 가른다.
    /// </summary>
    public static IServiceCollection AddCommonInfrastructure(this IServiceCollection services, string appType)
    {
        // Built by a factory because the constructor needs appType, which the container cannot
        // supply.
        services.AddSingleton(_ => new LogService(appType));
        services.AddSingleton<UpdateService>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<SessionService>();
        services.AddSingleton<AcademyContext>();
        // These two are registered only under their interfaces, so consumers ask for IApiService
        // and ICentralServerApiService.
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<ICentralServerApiService, CentralServerApiService>();
        services.AddSingleton(_ => new DataDatabaseService(appType));
        services.AddSingleton<ContentDatabaseService>();
        return services;
    }
}

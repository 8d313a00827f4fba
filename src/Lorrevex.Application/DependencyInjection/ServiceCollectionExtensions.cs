/*
 * Application-layer registration that only adds the options framework and returns the collection
 * for chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Application.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLorrevexApplication(this IServiceCollection services)
    {
        services.AddOptions();
        return services;
    }
}

/*
 * Registers ApiService as transient and binds RemoteApiOptions to a caller's delegate, returning
 * the collection for chaining.
 */
using Elvavex.Web.Components;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using DalnicniZnamkyApi.Services;
using DalnicniZnamkyApi.Models;

namespace DalnicniZnamkyApi;

public static class Helper
{
    public static IServiceCollection AddDalnicniZnamky(this IServiceCollection services, Action<RemoteApiOptions> setOptions)
    {
        services.AddTransient<ApiService>();


        services.Configure<RemoteApiOptions>(options =>
        {
            // Runs when options are first built, not during registration.
            setOptions(options);
        });

        return services;
    }

}

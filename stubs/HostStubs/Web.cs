// Stand-in for the host CMS Elvavex (not available here): the services it hands to its components, and
// their registration. Session state is kept in the browser tab's session storage, protected by the
// server's data protection keys (ASP.NET's ProtectedSessionStorage).
using Elvavex.Sites;
using Elvavex.Web.EventBus;
using Elvavex.Web.Services;
using Elvavex.Web.Services.State;
using EventAggregator.Blazor;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elvavex.Web
{
    public static class HostServices
    {
        public static IServiceCollection AddElvavexHost(this IServiceCollection services, string language)
        {
            services.AddDataProtection();
            services.TryAddScoped<ProtectedSessionStorage>();
            services.AddSingleton(new Site { Language = language });
            services.AddScoped<StateManager>();
            services.AddScoped<IScopedEventBus, ScopedEventBus>();
            services.AddSingleton<FrontHtmlService>();
            services.AddSingleton<EditableService>();
            return services;
        }
    }
}

namespace Elvavex.Web.Services
{
    public class FrontHtmlService
    {
        public string ThemeFileUrl(string path, bool absolute, Site site) => "/theme/" + path;

        public string GetPageUrl(string page, Site site) => "/" + page.TrimStart('/');
    }

    public class EditableService
    {
    }
}

namespace Elvavex.Web.Services.State
{
    /// <summary>Published by the host once the session state can be read (after the first render).</summary>
    public class StateLoadedEvent
    {
    }

    public class StateManager(ProtectedSessionStorage storage)
    {
        public async Task<T> GetSessionAsync<T>(string key, T defaultValue)
        {
            try
            {
                var result = await storage.GetAsync<T>(key);
                return result.Success ? result.Value : defaultValue;
            }
            catch (Exception)
            {
                // a value that can't be read (keys of an earlier run, another shape) counts as none
                return defaultValue;
            }
        }

        public async Task SetSessionAsync<T>(string key, T value)
        {
            if (value == null) await storage.DeleteAsync(key);
            else await storage.SetAsync(key, value);
        }
    }
}

namespace Elvavex.Web.EventBus
{
    public interface IScopedEventBus
    {
        void Subscribe(object subscriber);
        Task PublishAsync<T>(T message);
    }

    public class ScopedEventBus : IScopedEventBus
    {
        private readonly List<object> subscribers = new();

        public void Subscribe(object subscriber) => subscribers.Add(subscriber);

        public async Task PublishAsync<T>(T message)
        {
            foreach (var handler in subscribers.OfType<IHandle<T>>().ToArray())
                await handler.HandleAsync(message);
        }
    }
}

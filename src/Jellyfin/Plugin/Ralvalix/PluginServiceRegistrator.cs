using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Subtitles;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.Ralvalix;

/// <summary>
/// Lets Jellyfin's dependency injection register the provider. Jellyfin finds
/// this class by scanning the plugin assembly for IPluginServiceRegistrator.
/// Registered as a singleton.
/// </summary>
public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // A singleton serves every subtitle search for the server's lifetime, so the provider must
        // not keep per-request state.
        serviceCollection.AddSingleton<ISubtitleProvider, RalvalixSubtitleProvider>();
    }
}

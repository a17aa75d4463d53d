/*
 * Registers the plugin with Jellyfin. The base class stores and loads PluginConfiguration, and the
 * constructor publishes the single instance through a static property so other code can reach the
 * configuration and data folder. GetPages points the dashboard at the embedded settings page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.Ralvalix;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // Instance stays null until Jellyfin has built the plugin, and TranscribeTask treats a
        // null Instance as switched off.
        Instance = this;
    }

    public static Plugin? Instance { get; private set; }

    /// <summary>Identifies this client to Ralvalix.</summary>
    public static string UserAgent =>
        $"ralvalix-jellyfin/{typeof(Plugin).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"}";

    public override string Name => "Ralvalix Subs";

    public override Guid Id => Guid.Parse("95ada5f1-32c3-497e-8bd1-1133e1400845");

    public override string Description =>
        "Subtitles from Ralvalix Subs: the free sources on any key, more with a Pro key.";

    public IEnumerable<PluginPageInfo> GetPages()
    {
        // Built from the namespace, giving
        // "Jellyfin.Plugin.Ralvalix.Configuration.configPage.html"; renaming the namespace or
        // moving the page breaks the lookup.
        yield return new PluginPageInfo
        {
            Name = Name,
            EmbeddedResourcePath = string.Format(
                CultureInfo.InvariantCulture,
                "{0}.Configuration.configPage.html",
                GetType().Namespace)
        };
    }
}

/*
 * Finds the installed plugins by scanning the physical folder behind PluginPath.PluginsVirtualPath
 * for subfolders that hold a plugin.json file, and deserializes each file it finds. PluginService
 * turns those entries into view models and lays a page's saved property values over the defaults
 * that each plugin declares. PluginRegistration loads each plugin's bin DLLs, caching the
 * assemblies by file path in a static dictionary. It maps one admin route and one site route for
 * every plugin that has controllers. ReLoad removes every route tagged with the "plugin" data
 * token and maps both sets again. The plugin list is read from disk anew on every access; only
 * assemblies are cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Plugins;
using JALNOREL.Common.Runtime.Serialization;
using Jalnorel.UI.Framework.Services;
using Jalnorel.UI.Framework.Web.Mvc.Routing;

namespace Jalnorel.UI.Framework.Services
{
    /// <summary>The plugins installed under ~/Modules/Plugins, each a folder with its info file.</summary>
    public class PluginService
    {
        public const string PluginInfoFileName = "plugin.json";
        /// <summary>
        /// Created once, when the type is first used; the service keeps no per-instance state, so
        /// this one object serves every caller.
        /// </summary>
        private static readonly PluginService instance = new PluginService();
        public static PluginService Instance
        {
            get { return instance; }
        }

        private static List<PluginInfo> Plugins
        {
            get
            {
                // Each read rescans the folders and parses each plugin.json again. A missing root
                // folder gives an empty list. A subfolder with no plugin.json, a null
                // deserialization result or a missing PluginName is skipped without error.
                var root = HostingEnvironment.MapPath(PluginPath.PluginsVirtualPath);
                return !Directory.Exists(root) ? new List<PluginInfo>()
                    : Directory.GetDirectories(root).Select(d => Path.Combine(d, PluginInfoFileName)).Where(File.Exists)
                        .Select(f => JsonSerializationHelper.DeserializeFile<PluginInfo>(f)).Where(p => p != null && p.PluginName != null).ToList();
            }
        }

        public List<PluginViewModel> SelectAll()
        {
            return Plugins.Select(p => new PluginViewModel { PluginName = p.PluginName }).ToList();
        }

        public PluginViewModel SelectByPluginName(string name)
        {
            // The name match ignores case, and no match gives null; if two folders declare the
            // same name, the one that Directory.GetDirectories lists first wins.
            return SelectAll().FirstOrDefault(p => string.Equals(p.PluginName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Gives the installed plugins their routes again, loading the assemblies of new ones.</summary>
        public void ReLoad()
        {
            // The write lock keeps request routing, which reads the table, from seeing it half
            // emptied while the plugin routes are removed and mapped again.
            using (RouteTable.Routes.GetWriteLock())
            {
                // ToList copies the matches first, because removing routes while enumerating the
                // collection itself would throw. Only routes carrying the "plugin" token, which
                // Register sets, are touched.
                foreach (var route in RouteTable.Routes.OfType<Route>().Where(r => r.DataTokens != null && r.DataTokens.ContainsKey("plugin")).ToList())
                    RouteTable.Routes.Remove(route);
                // Mapping again under the same names works only because the old routes were
                // removed first; a duplicate route name makes MapRoute throw.
                PluginRegistration.RegisterAdminPlugin();
                PluginRegistration.RegisterAllExecutableAction();
            }
        }

        /// <summary>The properties that the page plugin's info file declares, with the values the page saved.</summary>
        public List<PagePluginPropertyViewModel> GetProperties(PagePluginViewModel pagePlugin)
        {
            var saved = pagePlugin.PluginProperties;
            var info = Plugins.FirstOrDefault(p => string.Equals(p.PluginName, pagePlugin.PluginName, StringComparison.OrdinalIgnoreCase));
            return (info == null || info.Properties == null ? new List<PluginPropertyInfo>() : info.Properties).Select(declared =>
            {
                // Saved values are matched by exact, case-sensitive Key, and saved keys that the
                // plugin no longer declares are dropped. For example, with declared A (default
                // "1") and B (default "x") and a saved A = "5" with Id 7, the result is A: Id 7,
                // "5" and B: Id 0, "x". PluginProperties must be non-null whenever the plugin
                // declares any property.
                var value = saved.FirstOrDefault(s => s.Key == declared.Key);
                return new PagePluginPropertyViewModel
                {
                    Id = value == null ? 0 : value.Id,
                    PagePluginId = pagePlugin.Id,
                    Key = declared.Key,
                    Type = declared.Type,
                    Value = value == null ? declared.DefaultValue : value.Value,
                    StringValue = value == null ? declared.DefaultValue : value.Value
                };
            }).ToList();
        }
    }
}

namespace Jalnorel.UI.Framework.Web.Mvc.Routing
{
    /// <summary>Loads the assemblies in each installed plugin's bin folder and gives its controllers routes.</summary>
    public static class PluginRegistration
    {
        /// <summary>
        /// Keyed by full DLL path, ignoring case. A path that is already loaded keeps its first
        /// assembly, so only DLLs at new paths are loaded on a ReLoad. The lock guards the cache,
        /// because registration and controller lookups can reach it at the same time.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<Type> ControllerTypes
        {
            // Every get rescans the plugin folders and walks the assemblies again.
            get { return PluginService.Instance.SelectAll().SelectMany(p => ControllersOf(p.PluginName)).ToList(); }
        }

        private static IEnumerable<Type> ControllersOf(string pluginName)
        {
            var bin = Path.Combine(new PluginPath(pluginName).PhysicalPath, "bin");
            if (!Directory.Exists(bin))
                return Enumerable.Empty<Type>();
            lock (Loaded)
            {
                // The ToList inside the lock forces all loading and caching to happen before the
                // lock is released; a lazy query would run outside the lock. Only public,
                // non-abstract IController types whose names end in "Controller" are kept.
                return Directory.GetFiles(bin, "*.dll").Select(f => Loaded.ContainsKey(f) ? Loaded[f] : (Loaded[f] = Assembly.LoadFrom(f)))
                    .SelectMany(a => a.GetExportedTypes())
                    .Where(t => typeof(IController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller")).ToList();
            }
        }

        private static void Register(string prefix)
        {
            foreach (var plugin in PluginService.Instance.SelectAll())
            {
                var namespaces = ControllersOf(plugin.PluginName).Select(t => t.Namespace).Distinct().ToArray();
                // A plugin with no controllers gets no route at all.
                if (namespaces.Length == 0)
                    continue;
                // With the prefix "Plugins/" and the plugin "Blog", the route name is
                // "Plugins/Blog" and the URL is "Plugins/Blog/{controller}/{action}/{id}". The
                // action defaults to Index and id is optional. Controller has no default, so the
                // bare "Plugins/Blog" does not match. The namespaces argument limits controller
                // lookup to this plugin's own types.
                var route = RouteTable.Routes.MapRoute(prefix + plugin.PluginName, prefix + plugin.PluginName + "/{controller}/{action}/{id}",
                    new { action = "Index", id = UrlParameter.Optional }, namespaces);
                // "area" drives MVC's area-based view lookup, "plugin" marks the route for ReLoad
                // to remove, and turning off namespace fallback stops MVC from searching other
                // namespaces when none of the listed ones holds the controller.
                route.DataTokens["area"] = plugin.PluginName;
                route.DataTokens["plugin"] = plugin.PluginName;
                route.DataTokens["UseNamespaceFallback"] = false;
            }
        }

        /// <summary>The plugins' screens inside the admin: talnovio/Plugins/{plugin}/{controller}/{action}.</summary>
        public static void RegisterAdminPlugin()
        {
            Register("talnovio/Plugins/");
        }

        /// <summary>The plugins' actions on the site: Plugins/{plugin}/{controller}/{action}.</summary>
        public static void RegisterAllExecutableAction()
        {
            Register("Plugins/");
        }
    }
}

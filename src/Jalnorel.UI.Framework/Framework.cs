using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using JALNOREL.Common.Models.ViewModels;
using Kendo.Mvc;
using JALNORELServiceLibrary;

namespace Jalnorel.UI.Framework.Authorization
{
    /// <summary>Only a signed-in user passes; anyone else is sent to the sign-in screen.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SecureAttribute : AuthorizeAttribute
    {
    }
}

namespace Jalnorel.UI.Framework.Helper
{
    public static class KendoHelper
    {
        /// <summary>The value of the grid's filter on the member, or null when there is none.</summary>
        public static string GetFilterValue(IList<IFilterDescriptor> filters, string member)
        {
            // A null filter list counts as empty.
            foreach (var filter in filters ?? new List<IFilterDescriptor>())
            {
                // Only plain descriptors are read, so a condition inside a composite and/or group
                // is not found. The first matching member wins.
                var descriptor = filter as FilterDescriptor;
                if (descriptor != null && string.Equals(descriptor.Member, member, StringComparison.OrdinalIgnoreCase))
                    return descriptor.Value == null ? null : Convert.ToString(descriptor.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }
    }
}

namespace Jalnorel.UI.Framework.Initialize
{
    public static class ApplicationInitialization
    {
        /// <summary>
        /// Points |DataDirectory| at App_Data and creates the database when its file is missing. Every request is routed,
        /// also one whose path names a folder of the application's root.
        /// </summary>
        public static void Execute()
        {
            System.Web.Routing.RouteTable.Routes.RouteExistingFiles = true;
            // A DataDirectory already set by the host is kept.
            if (AppDomain.CurrentDomain.GetData("DataDirectory") == null)
                AppDomain.CurrentDomain.SetData("DataDirectory", HostingEnvironment.MapPath("~/App_Data"));
            Database.CreateIfMissing();
        }
    }

    public static class FirstRequestInitialization
    {
        private static readonly object Lock = new object();

        /// <summary>Seeds the application's site map date, which every request compares with the database's.</summary>
        public static void Initialize(HttpContext context)
        {
            // The unlocked check spares every later request the lock. The second check under the
            // lock stops two first requests from both querying. If the service answers null, the
            // value stays unset and every request queries again.
            if (context.Application["SiteMapLastUpdate"] != null)
                return;
            lock (Lock)
            {
                if (context.Application["SiteMapLastUpdate"] == null)
                    context.Application["SiteMapLastUpdate"] = ServiceHelper<ISiteManagerService>.Use(s => s.GetSiteMapLastUpdate());
            }
        }
    }
}

namespace Jalnorel.UI.Framework.Utilities
{
    public static class PageUtility
    {
        public static IEnumerable<SiteViewModel> GetAllSites()
        {
            return ServiceHelper<ISiteManagerService>.Use(s => s.GetAllSites());
        }
    }
}

namespace Jalnorel.UI.Framework.View
{
    /// <summary>Finds a plugin's views in its own folder; a plugin's routes carry its name as their area.</summary>
    public class PluginRazorViewEngine : RazorViewEngine
    {
        public PluginRazorViewEngine()
        {
            // {2} is the area (the plugin's name), {1} the controller and {0} the view.
            AreaViewLocationFormats = new[] { "~/Modules/Plugins/{2}/Views/{1}/{0}.cshtml", "~/Modules/Plugins/{2}/Views/Shared/{0}.cshtml" };
            AreaMasterLocationFormats = AreaViewLocationFormats;
            AreaPartialViewLocationFormats = AreaViewLocationFormats;
            // Outside an area the controller name picks the plugin folder, and the views sit
            // straight in its Views folder.
            ViewLocationFormats = new[] { "~/Modules/Plugins/{1}/Views/{0}.cshtml" };
            MasterLocationFormats = ViewLocationFormats;
            PartialViewLocationFormats = ViewLocationFormats;
            FileExtensions = new[] { "cshtml" };
        }
    }

    /// <summary>The admin's and the site's Razor views (.cshtml only), found whatever the case of their file names.</summary>
    public class CustomRazorViewEngine : RazorViewEngine
    {
        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            // The engine probes each location through this, so a file that differs only in case
            // counts as found.
            return Resolve(virtualPath) != null;
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            // With no match, the given path is passed on unchanged.
            return base.CreateView(controllerContext, Resolve(viewPath) ?? viewPath, masterPath);
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            return base.CreatePartialView(controllerContext, Resolve(partialPath) ?? partialPath);
        }

        private static string Resolve(string virtualPath)
        {
            var physical = HostingEnvironment.MapPath(virtualPath);
            var directory = Path.GetDirectoryName(physical);
            // An exact hit is used as it is, and a missing folder means no view.
            if (File.Exists(physical) || !Directory.Exists(directory))
                return File.Exists(physical) ? virtualPath : null;
            // Only the file name is compared ignoring case, and the folders are taken as mapped.
            // "~/Views/Home/index.cshtml" resolves to "~/Views/Home/Index.cshtml" when that is the
            // file on disk.
            var match = Directory.GetFiles(directory).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(physical), StringComparison.OrdinalIgnoreCase));
            return match == null ? null : virtualPath.Substring(0, virtualPath.LastIndexOf('/') + 1) + Path.GetFileName(match);
        }

        public CustomRazorViewEngine()
        {
            AreaViewLocationFormats = new[] { "~/Areas/{2}/Views/{1}/{0}.cshtml", "~/Areas/{2}/Views/Shared/{0}.cshtml" };
            AreaMasterLocationFormats = AreaViewLocationFormats;
            AreaPartialViewLocationFormats = AreaViewLocationFormats;
            ViewLocationFormats = new[] { "~/Views/{1}/{0}.cshtml", "~/Views/Shared/{0}.cshtml" };
            MasterLocationFormats = ViewLocationFormats;
            PartialViewLocationFormats = ViewLocationFormats;
            FileExtensions = new[] { "cshtml" };
        }
    }
}

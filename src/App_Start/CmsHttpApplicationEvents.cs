/*
 * Hooks into the ASP.NET application lifecycle to set up MVC, plugins, areas, pages and Web API at
 * start, and to keep the route table in step with the site map afterwards. Each request first
 * restores missing talnovio area routes and checks that sites exist. For non-static, non-handler
 * requests it then compares site-map timestamps from the site manager service with those cached in
 * application state, and rebuilds all routes when the service reports newer ones. Forms
 * authentication cookies become a principal and, once session state exists, a session user id.
 * Errors are rendered through the NotFound action of the error controller.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using Jalnorel.UI.App_Start;
using Jalnorel.UI.Framework.Enums;
using Jalnorel.UI.Framework.Initialize;
using Jalnorel.UI.Framework.Utilities;
using Jalnorel.UI.Framework.View;
using Jalnorel.UI.Framework.Web.Http;
using Jalnorel.UI.Framework.Web.Mvc;
using Jalnorel.UI.Framework.Web.Mvc.Routing;
using JALNOREL.Common;
using JALNOREL.Common.Runtime;
using JALNOREL.Common.Runtime.Dependency;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Helpers;
using JALNORELServiceLibrary;

namespace Jalnorel.UI.App_Start
{
    /// <summary>
    /// Requested as a singleton implementation of IHttpApplicationEvents under the key
    /// CmsHttpApplicationEvents.
    /// </summary>
    [Dependency(typeof(IHttpApplicationEvents), ComponentLifeStyle.Singleton, Key = "CmsHttpApplicationEvents")]
    public class CmsHttpApplicationEvents : HttpApplicationEvents
    {
        /// <summary>
        /// Static, so every instance shares one lock; it lets only one request rebuild the routes
        /// at a time.
        /// </summary>
        private static readonly object ObjectLock = new object();

        public override void Application_Start(object sender, EventArgs e)
        {
            ControllerBuilder.Current.SetControllerFactory(new UIControllerFactory());
            // Removing the default engines and inserting at 0 and 1 leaves only these two engines,
            // with the plugin engine asked first.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Insert(0, new PluginRazorViewEngine());
            ViewEngines.Engines.Insert(1, new CustomRazorViewEngine());
            BundleTable.EnableOptimizations = true;
            GlobalFilters.Filters.Add(new HandleErrorAttribute());
            ApplicationInitialization.Execute();
            PluginRegistration.RegisterAdminPlugin();
            AreaRegistration.RegisterAllAreas();
            PluginRegistration.RegisterAllExecutableAction();
            PageRegistration.RegisterAllPages();
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }

        public override void Application_BeginRequest(object sender, EventArgs e)
        {
            HttpContext context = HttpContext.Current;
            HttpRequest request = context.Request;
            // Area names from the data tokens of each Route in the table; routes without an area
            // token are skipped.
            object[] allRouteValues = RouteTable.Routes.OfType<Route>()
                .Where(d => d.DataTokens != null && d.DataTokens.ContainsKey("area")).Select(r => r.DataTokens["area"])
                .ToArray();
            if (request.FilePath.ToLowerInvariant().StartsWith("/talnovio"))
            {
                // check default mvc area
                if (!allRouteValues.ToList().Any(x => x.ToString().ToLower() == "talnovio"))
                {
                    // Runs when a /talnovio path arrives but no route carries the talnovio area
                    // (compared in lower case), putting the area routes back.
                    AreaRegistration.RegisterAllAreas();
                }
            }
            var allSites = PageUtility.GetAllSites();
            // With no sites, each request outside /talnovio gets an InfrastructureIssue status
            // written with code 500; /talnovio paths pass on.
            if (allSites == null || allSites.Count() == 0)
            {
                if (!request.FilePath.ToLowerInvariant().StartsWith("/talnovio"))
                {
                    UGStatusCodeExtension.WriteTalnovioStatusCode(UGStatusCode.InfrastructureIssue, 500, true);
                }
            }
            var app = (HttpApplication)sender;
            FirstRequestInitialization.Initialize(app.Context);
            // Static files skip the site-map check; see IsStaticRequest.
            if (IsStaticRequest(request)) return;
            HttpApplicationState appState = context.Application;
             
            // URLs containing .ashx, .axd, .asmx or DataSource anywhere, query string included,
            // also skip the site-map check.
            if (request.Url.ToString().Contains(".ashx") || request.Url.ToString().Contains(".axd")
                || request.Url.ToString().Contains(".asmx") || request.Url.ToString().Contains("DataSource"))
                return;

            #region <Update SiteMap Last Update>
            // Timestamps cached in application state at the last rebuild, compared on every
            // non-static request with those fetched from the service.
            SiteMapLastUpdateViewModel currentSiteMapLastUpdate = (SiteMapLastUpdateViewModel)appState["SiteMapLastUpdate"];
            SiteMapLastUpdateViewModel lastSiteMapLastUpdate = ServiceHelper<ISiteManagerService>.Use(s => s.GetSiteMapLastUpdate());

            if (lastSiteMapLastUpdate.PageLastUpdateDate > currentSiteMapLastUpdate.PageLastUpdateDate
                || lastSiteMapLastUpdate.SiteLanguageLastUpdateDate > currentSiteMapLastUpdate.SiteLanguageLastUpdateDate)
            {
                // TryEnter does not wait: if another request is already rebuilding, this one goes
                // on with the current routes instead of blocking.
                if (Monitor.TryEnter(ObjectLock))
                {
                    if (lastSiteMapLastUpdate.PageLastUpdateDate > currentSiteMapLastUpdate.PageLastUpdateDate
                        || lastSiteMapLastUpdate.SiteLanguageLastUpdateDate > currentSiteMapLastUpdate.SiteLanguageLastUpdateDate)
                    {
                        currentSiteMapLastUpdate.PageLastUpdateDate = lastSiteMapLastUpdate.PageLastUpdateDate;

                        currentSiteMapLastUpdate.SiteLanguageLastUpdateDate = lastSiteMapLastUpdate.SiteLanguageLastUpdateDate;

                        // Stored before the routes are rebuilt, so requests arriving afterwards
                        // see the new timestamps and do not start another rebuild.
                        appState["SiteMapLastUpdate"] = currentSiteMapLastUpdate;

                        #region <Revert Static Classes>

                        // Holding the route collection's write lock while clearing and
                        // re-registering keeps other requests from matching against a half-filled
                        // table.
                        using (RouteTable.Routes.GetWriteLock())
                        {

                            RouteTable.Routes.Clear();
                            PluginRegistration.RegisterAllExecutableAction();
                            PluginRegistration.RegisterAdminPlugin();
                            AreaRegistration.RegisterAllAreas();
                            PageRegistration.RegisterAllPages();
                        }

                        #endregion
                    }

                    Monitor.Exit(ObjectLock);
                }
            }
            #endregion
        }

        public override void Application_Error(object sender, EventArgs e)
        {
            base.Application_Error(sender, e);    
            Exception exception = HttpContext.Current.Server.GetLastError();
            // Every error, whatever its type, goes to the NotFound page as the exception route
            // value.
            ExecuteNotFoundPage(exception);
        }

        private static void ExecuteNotFoundPage(Exception exception)
        {            
            HttpContext context = HttpContext.Current;
            // Route values are built by hand instead of routing the URL, so the error controller
            // runs with controller NotFound, action index and the exception against the current
            // HttpContext.
            var routeData = new RouteData();
            routeData.Values.Add("controller", "NotFound");
            routeData.Values.Add("action", "index");
            routeData.Values.Add("exception", exception);
            IController errorController = DependencyResolver.Current.GetService<Framework.Controllers.ErrorController>();
            HttpContextWrapper wrap = new HttpContextWrapper(context);
            RequestContext rc = new RequestContext(wrap, routeData);
            errorController.Execute(rc);
        }

        /// <summary>
        /// Without a forms cookie the request keeps its existing User. Otherwise each '|'-separated
        /// piece of the ticket's UserData becomes a role: UserData "42|Admin" yields roles "42" and
        /// "Admin". Any exception while decrypting or splitting is caught and User is left
        /// unchanged.
        /// </summary>
        public override void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            try
            {
                var authCookie = HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName];

                if (authCookie == null)
                {
                    return; // There is no authentication cookie.
                }

                // Decrypt the authentication ticket and retrieve the user's custom data.
                FormsAuthenticationTicket authTicket = FormsAuthentication.Decrypt(authCookie.Value);

                // Parse the custom data and piece it apart.
                string[] customData = authTicket.UserData.Split('|');

                // Create a generic identity. 
                GenericIdentity identity = new GenericIdentity(authTicket.Name);

                // Create a generic principal and combine it with the identity created above.
                // A generic principal is one that knows about the identity and optional roles 
                // to which the user belongs.
                GenericPrincipal principal = new GenericPrincipal(identity, customData);

                // Attach the new principal object to the current HttpContext object.
                // The .NET Framework stores the httpContext per request, so concurrency is not an issue.
                HttpContext.Current.User = principal;
            }
            catch (Exception exception)
            {
            }
        }

        /// <summary>
        /// Once a session exists, a forms cookie is present and the session has no UserId, the
        /// first '|'-separated piece of UserData is stored, so "42|Admin" gives UserId "42". Later
        /// requests in that session skip the decryption; failures are caught and leave UserId
        /// unset.
        /// </summary>
        public override void Application_AcquireRequestState(object sender, EventArgs e)
        {
            try
            {
                var authCookie = HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName];
                if (authCookie != null)
                {
                    if (HttpContext.Current.Session != null)
                    {
                        if (HttpContext.Current.Session["UserId"] == null)
                        {
                            // Decrypt the authentication ticket and retrieve the user's custom data.
                            FormsAuthenticationTicket authTicket = FormsAuthentication.Decrypt(authCookie.Value);

                            // Parse the custom data and piece it apart.
                            string[] customData = authTicket.UserData.Split('|');

                            HttpContext.Current.Session["UserId"] = customData[0];
                        }
                    }
                }
            }
            catch (Exception exception)
            {
            }
        }

        public override void Application_End(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A request counts as static when its path contains a dot and none of the ';'-separated
        /// RequestPatterns occurs in it; an empty setting means nothing is static. With
        /// ".aspx;.cshtml", /img/logo.png is static and /home.aspx is not. An empty segment, as
        /// from a trailing ';', matches every path, so then nothing is static.
        /// </summary>
        bool IsStaticRequest(HttpRequest request)
        {
            string url = request.Url.AbsolutePath;
            if (!url.Contains(".")) return false;
            if (request == null || string.IsNullOrEmpty(SettingContext.Current.RequestPatterns)) return false;
            string[] requestPatterns = SettingContext.Current.RequestPatterns.Split(';');
            if (requestPatterns == null || requestPatterns.Length == 0) return false;
            foreach (string requestPattern in requestPatterns)
            {
                if (url.Contains(requestPattern)) return false;
            }
            return true;
        }
    }
}

/*
 * Holds the hooks that the MVC and Web API pipelines call into. HttpApplicationExecuter hands each
 * Global.asax event to whichever IHttpApplicationEvents ComponentRegistry resolves at that moment.
 * HttpApplicationEvents does nothing by default apart from logging errors. UIControllerFactory
 * turns to the plugin assemblies only when MVC's own lookup fails, and it respects the Namespaces
 * token that PluginRegistration puts on each plugin route. JsonNetResult writes Json.NET output
 * that skips reference loops. NamespaceHttpControllerSelector chooses Web API controllers by name
 * and by an optional namespace list, and it refuses any name that matches more than one
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Mvc;
using System.Web.Routing;
using JALNOREL.Common.Runtime.Dependency;
using Jalnorel.UI.Framework.Web.Mvc.Routing;
using Mcms.Sdk.Log;
using Newtonsoft.Json;

namespace Jalnorel.UI.Framework.Web.Mvc
{
    public interface IHttpApplicationEvents
    {
        void Application_Start(object sender, EventArgs e);
        void Application_BeginRequest(object sender, EventArgs e);
        void Application_Error(object sender, EventArgs e);
        void Application_AuthenticateRequest(object sender, EventArgs e);
        void Application_AcquireRequestState(object sender, EventArgs e);
        void Application_End(object sender, EventArgs e);
    }

    /// <summary>The application's event handlers; a subclass overrides the ones it handles.</summary>
    public class HttpApplicationEvents : IHttpApplicationEvents
    {
        public virtual void Application_Start(object sender, EventArgs e)
        {
        }

        public virtual void Application_BeginRequest(object sender, EventArgs e)
        {
        }

        /// <summary>Logs the unhandled error.</summary>
        public virtual void Application_Error(object sender, EventArgs e)
        {
            var exception = HttpContext.Current.Server.GetLastError();
            // HttpException 404s are not logged, and every other error goes to the Log table. The
            // error is not cleared, so ASP.NET still goes on with its usual error handling
            // afterwards.
            if (exception != null && !(exception is HttpException && ((HttpException)exception).GetHttpCode() == 404))
                Logger.Add(HttpContext.Current.Request.RawUrl, "Application_Error", exception.ToString(), false, "Error");
        }

        public virtual void Application_AuthenticateRequest(object sender, EventArgs e)
        {
        }

        public virtual void Application_AcquireRequestState(object sender, EventArgs e)
        {
        }

        public virtual void Application_End(object sender, EventArgs e)
        {
        }
    }

    /// <summary>The HttpApplication of Global.asax: hands each application event to the registered IHttpApplicationEvents.</summary>
    public class HttpApplicationExecuter : HttpApplication
    {
        private static IHttpApplicationEvents ApplicationEvents
        {
            // Resolved again on every event rather than cached, so each event reaches whatever
            // implementation is registered at that moment.
            get { return ComponentRegistry.Resolve<IHttpApplicationEvents>(); }
        }

        /// <summary>
        /// ASP.NET finds these handlers by name, so each one must keep the Application_ name and
        /// its signature to be called at all.
        /// </summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            ApplicationEvents.Application_Start(sender, e);
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            ApplicationEvents.Application_BeginRequest(sender, e);
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            ApplicationEvents.Application_Error(sender, e);
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            ApplicationEvents.Application_AuthenticateRequest(sender, e);
        }

        protected void Application_AcquireRequestState(object sender, EventArgs e)
        {
            ApplicationEvents.Application_AcquireRequestState(sender, e);
        }

        protected void Application_End(object sender, EventArgs e)
        {
            ApplicationEvents.Application_End(sender, e);
        }
    }

    /// <summary>Finds controllers in the application and in the installed plugins' assemblies.</summary>
    public class UIControllerFactory : DefaultControllerFactory
    {
        protected override Type GetControllerType(RequestContext requestContext, string controllerName)
        {
            // The base lookup runs first, so an application controller wins over a plugin
            // controller with the same name. A null name skips the plugin search.
            var type = base.GetControllerType(requestContext, controllerName);
            if (type != null || controllerName == null)
                return type;
            // MapRoute stores its namespaces argument under this token. When the token is absent,
            // the fallback accepts a plugin controller from any namespace.
            var namespaces = requestContext.RouteData.DataTokens["Namespaces"] as IEnumerable<string>;
            // For example, "Plugins/Blog/Post" looks for a type named PostController, ignoring
            // case, in Blog's namespaces. Every miss of the base lookup costs a rescan of the
            // plugin folders through ControllerTypes.
            return PluginRegistration.ControllerTypes.FirstOrDefault(t =>
                string.Equals(t.Name, controllerName + "Controller", StringComparison.OrdinalIgnoreCase)
                && (namespaces == null || namespaces.Contains(t.Namespace)));
        }
    }
}

namespace Jalnorel.UI.Framework.Web.Mvc.Result
{
    /// <summary>Writes the data as JSON with Json.NET.</summary>
    public class JsonNetResult : ActionResult
    {
        public JsonNetResult(object data)
        {
            Data = data;
        }

        public object Data { get; private set; }

        public override void ExecuteResult(ControllerContext context)
        {
            var response = context.HttpContext.Response;
            response.ContentType = "application/json";
            // With ReferenceLoopHandling.Ignore, a property that points back to an object already
            // being written is left out instead of making serialization throw.
            response.Write(JsonConvert.SerializeObject(Data, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
        }
    }
}

namespace Jalnorel.UI.Framework.Web.Http
{
    /// <summary>Chooses a Web API controller by its name and the namespaces that the route's data tokens name.</summary>
    public class NamespaceHttpControllerSelector : IHttpControllerSelector
    {
        private readonly HttpConfiguration configuration;
        private readonly Lazy<List<HttpControllerDescriptor>> controllers;

        public NamespaceHttpControllerSelector(HttpConfiguration config)
        {
            configuration = config;
            // The descriptor list is built on first use, and Lazy's default mode builds it only
            // once even when threads race. Each name is the type name minus the suffix, so
            // "ValuesController" becomes "Values". This requires every resolved type name to end
            // in the suffix.
            controllers = new Lazy<List<HttpControllerDescriptor>>(() =>
                configuration.Services.GetHttpControllerTypeResolver().GetControllerTypes(configuration.Services.GetAssembliesResolver())
                    .Select(t => new HttpControllerDescriptor(configuration, t.Name.Substring(0, t.Name.Length - DefaultHttpControllerSelector.ControllerSuffix.Length), t))
                    .ToList());
        }

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            var routeData = request.GetRouteData();
            object name;
            // Without route data or a "controller" value, the request ends in 404.
            if (routeData == null || !routeData.Values.TryGetValue("controller", out name))
                throw new HttpResponseException(HttpStatusCode.NotFound);
            object namespaces;
            // When the route has no Namespaces token, namespaces stays null and any namespace is
            // accepted.
            routeData.Route.DataTokens.TryGetValue("Namespaces", out namespaces);
            var candidates = controllers.Value.Where(c => string.Equals(c.ControllerName, (string)name, StringComparison.OrdinalIgnoreCase)
                && (namespaces == null || ((IEnumerable<string>)namespaces).Contains(c.ControllerType.Namespace))).ToList();
            // Exactly one match is required. No match gives 404, and the same name found in two
            // allowed namespaces gives 409 Conflict.
            if (candidates.Count != 1)
                throw new HttpResponseException(candidates.Count == 0 ? HttpStatusCode.NotFound : HttpStatusCode.Conflict);
            return candidates[0];
        }

        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            // Names shared by more than one controller are left out, since a dictionary keyed by
            // name can hold only one of them.
            return controllers.Value.GroupBy(c => c.ControllerName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }
    }
}

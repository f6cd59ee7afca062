/*
 * Connects pages to MVC. PageRegistration walks each active language's page tree through
 * GetChildPages and maps one route per page at its FullPath. Each route points at
 * PublicPageController with the page's id. PublicPageController loads the page, throws a 404
 * HttpException when it is missing, and renders the page's layout view. ErrorController turns the
 * exception in its route data into a status code and a view.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using JALNOREL.Common.Models.ViewModels;
using JALNORELServiceLibrary;

namespace Jalnorel.UI.Framework.Controllers
{
    /// <summary>Answers an unhandled error with the not-found page (404) or, for any other error, the error page.</summary>
    public class ErrorController : Controller
    {
        public ActionResult Index()
        {
            var exception = RouteData.Values["exception"] as Exception;
            var httpException = exception as HttpException;
            // An HttpException keeps its own code. With no exception, the request is treated as
            // not found (404). Any other exception gives 500.
            var status = httpException != null ? httpException.GetHttpCode() : exception == null ? 404 : 500;
            // Clearing the error and the response removes the failed output before the error page
            // is written. TrySkipIisCustomErrors stops IIS from replacing this response with its
            // own page.
            HttpContext.ClearError();
            Response.Clear();
            Response.StatusCode = status;
            Response.TrySkipIisCustomErrors = true;
            // Every status other than 404, including other HttpException codes, gets the shared
            // error view.
            if (status != 404)
                return View("~/Views/Shared/Error.cshtml", new HandleErrorInfo(exception, "Error", "Index"));
            return View("~/Views/NotFound/Index.cshtml");
        }
    }

    /// <summary>
    /// Inherits Index unchanged, so a request routed here behaves exactly like ErrorController.
    /// </summary>
    public class NotFoundController : ErrorController
    {
    }

    /// <summary>A page of the site: rendered with its layout from ~/Templates/Default/Layouts/.</summary>
    public class PublicPageController : Controller
    {
        public ActionResult Index(int pageId)
        {
            var page = ServiceHelper<IPageManagerService>.Use(s => s.GetPageByPageId(pageId));
            if (page == null)
                throw new HttpException(404, "Page not found");
            // A page with no Layout renders Default.cshtml.
            return View("~/Templates/Default/Layouts/" + (string.IsNullOrEmpty(page.Layout) ? "Default" : page.Layout) + ".cshtml", page);
        }
    }
}

namespace Jalnorel.UI.Framework.Web.Mvc.Routing
{
    public static class PageRegistration
    {
        /// <summary>Gives each page of each active site language a route at its full path.</summary>
        public static void RegisterAllPages()
        {
            // Each active language starts at its root pages, found by passing a null parent.
            foreach (var language in ServiceHelper<ISiteManagerService>.Use(s => s.GetActiveSiteLanguages()))
                Register(language.Id, null);
        }

        private static void Register(int siteLanguageId, int? parentPageId)
        {
            foreach (var page in ServiceHelper<IPageManagerService>.Use(s => s.GetChildPages(siteLanguageId, parentPageId, Guid.Empty)))
            {
                // The route name is unique per page id. The URL is the FullPath without its
                // leading slash, for example "en/about/team".
                var route = RouteTable.Routes.MapRoute("Page_" + page.Id, page.FullPath.TrimStart('/'),
                    new { controller = "PublicPage", action = "Index", pageId = page.Id }, new[] { "Jalnorel.UI.Framework.Controllers" });
                // Turning off namespace fallback means only the given Controllers namespace is
                // searched for PublicPageController.
                route.DataTokens["UseNamespaceFallback"] = false;
                // The method recurses only when HasChildren is true. Each level calls
                // GetChildPages again, which reloads the language's pages.
                if (page.HasChildren)
                    Register(siteLanguageId, page.Id);
            }
        }
    }
}

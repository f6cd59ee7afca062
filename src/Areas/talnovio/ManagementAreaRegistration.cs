/*
 * Registers the routes of the "talnovio" MVC area. ManagementToolBox and NotFound get fixed routes
 * whose controllers are looked up in the shared framework controllers namespace. Every other URL
 * in the area maps to the area's own controllers, defaulting to Home/Index with an optional id.
 */
using System.Web.Mvc;

namespace Jalnorel.UI.Areas.talnovio
{
    public class ManagementAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "talnovio";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // The two fixed routes are mapped before the default one because routes are tried in
            // registration order; otherwise "talnovio/NotFound/..." would match the generic
            // pattern and be searched in the area's own namespace.
            context.MapRoute(
                        AreaName + "_ManagementToolBox",
                        AreaName + "/ManagementToolBox/{action}",
                        new { controller = "ManagementToolBox", action = "Index" },
                        null,
                        new[] { "Jalnorel.UI.Framework.Controllers" }

                    );

            context.MapRoute(
                        AreaName + "_NotFound",
                        AreaName + "/NotFound/{action}",
                        new { controller = "NotFound", action = "Index" },
                        null,
                        new[] { "Jalnorel.UI.Framework.Controllers" }

                    );

            context.MapRoute(
                AreaName + "_default",
                AreaName + "/{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional },
                null,
                new[] { "Jalnorel.UI.Areas.talnovio.Controllers" }
            );
        }
    }
}

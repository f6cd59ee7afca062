/*
 * Renders this area's Index view, with SecureAttribute applied to the whole controller.
 */
using System.Web.Mvc;
using Jalnorel.UI.Framework.Authorization;
using JALNOREL.talnovio.Controllers;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    [SecureAttribute]
    public class HomeController : BaseController
    {
        public ActionResult Index()
        {
            // With no view name given, MVC resolves the view by the action's name, Index.
            return View();
        }
    }
}

/*
 * Renders the container view with a fixed model that names NewsPlugin and the News controller's
 * Index action, whatever moduleId is passed.
 */
using Jalnorel.UI.Framework.Authorization;
using Jalnorel.UI.Framework.Services;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;
using System;
using System.Web;
using System.Web.Mvc;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    [Secure]
    public class PluginContainerController : BaseController
    {
        public ActionResult Index(string moduleId)
        {
            PluginContainerViewModel model = new PluginContainerViewModel
            {
                PluginName = "NewsPlugin",
                ControllerName = "News",
                ActionName = "Index"
            };
            return View(model);
        }
    }
}

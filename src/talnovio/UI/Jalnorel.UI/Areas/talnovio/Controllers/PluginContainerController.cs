using Jalnorel.UI.Framework.Authorization;
using Jalnorel.UI.Framework.Services;
using MCMS.Common.Helpers;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Modules;
using MCMS.Common.Services;
using JALNOREL.talnovio.Controllers;
using MCMSServiceLibrary;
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

/*
 * Renders its partial view with the server's local current time in ViewBag.Time.
 */
using System;
using System.Web.Mvc;

namespace NewsPlugin.Controllers
{
    public class NewsController : Controller
    {
        public ActionResult Index()
        {
            ViewBag.Time = DateTime.Now;
            return PartialView();
        }
    }
}

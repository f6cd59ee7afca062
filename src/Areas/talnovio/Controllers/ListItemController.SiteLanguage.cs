/*
 * Loads a list by id and prepares the site-language view through ViewBag. It reads an optional
 * ContentId from the query string and gets the current user's task status for that list and
 * content. For rejected content linked to a task, it adds the task type. It also counts
 * site-language rows that already hold content.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Controllers;
using Jalnorel.UI.Framework.Authorization;
using JALNORELServiceLibrary;

#endregion

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        public ActionResult SiteLanguage(int id)
        {
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));

            ViewBag.ListName = list.Title;
            ViewBag.ListId = list.Id;
            
            // If ContentId is absent, ViewBag.ContentId stays null, and the task-status call and
            // the later branches take that as no content. If it is present but not a valid GUID,
            // Guid.Parse throws.
            if (Request.QueryString["ContentId"] != null)
                ViewBag.ContentId = Guid.Parse(Request.QueryString["ContentId"]);
            else
                ViewBag.ContentId = null;

            ViewBag.ListItemTaskStatus = ServiceHelper<ITaskManagerService>.Use(s => s.GetListItemTaskStatusByListIdContentIdUserId(
                              list.Id,
                              ViewBag.ContentId,
                              UserId
                            ));

            // ViewBag.TaskType is set only when content is given, the status is Reject, and the
            // content has a TaskId. Otherwise it stays unset.
            if((ViewBag.ContentId != null)&&(ViewBag.ListItemTaskStatus == ListItemTaskStatus.Reject))

            {
                var content = ServiceHelper<IListManagerService>.Use(s => s.GetContentById(ViewBag.ContentId));
                if (content.TaskId != null)
                {
                    var task = ServiceHelper<ITaskManagerService>.Use(s => s.GetTaskById(content.TaskId));
                    ViewBag.TaskType = task.TaskType;
                }
            }
           
            if (ViewBag.ContentId == null)
            {
                var siteLanguages = ServiceHelper<IListManagerService>.Use(s => s.GetListVersionSiteLanguagesByListId(id));
                // Only rows whose ContentId is not null are counted, so three rows with two
                // content ids give an ItemCount of 2.
                ViewBag.ItemCount = siteLanguages.Count(l => l.ContentId != null);
            }
            else
            {
                List<ListVersionSiteLanguageViewModel> siteLanguages = ServiceHelper<IListManagerService>.Use(s => s.GetListVersionSiteLanguagesByListIdContentId(id, ViewBag.ContentId));
                ViewBag.ItemCount = siteLanguages.Count(l => l.ContentId != null);
            }
            
            return View();
        }
    }
}

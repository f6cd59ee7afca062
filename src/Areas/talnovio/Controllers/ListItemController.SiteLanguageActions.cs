/*
 * Serves the list item site-language screens: a grid read action plus actions that unpublish,
 * delete, take over, reject or show the history of a list item. Each action passes its work to a
 * list or task service through ServiceHelper<T>.Use, then returns JSON or redirects back to the
 * SiteLanguage action. The read action first works out the current user's task status and task
 * type, then stamps both onto every grid row.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        public ActionResult SiteLanguage_Read([DataSourceRequest]DataSourceRequest request, int id, Guid? contentId)
        {
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));
            ViewBag.ContentId = contentId;
            ViewBag.ListItemTaskStatus = ServiceHelper<ITaskManagerService>.Use(s => s.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, UserId));

            // The task type is looked up only when a content id is given and the user holds the
            // task; otherwise ViewBag.TaskType stays unset and reads as null below.
            if (contentId != null && ViewBag.ListItemTaskStatus == ListItemTaskStatus.InTaskUser)
            {
                var content = ServiceHelper<IListManagerService>.Use(s => s.GetContentById(contentId.Value));
                if (content.TaskId != null)
                {
                    var task = ServiceHelper<ITaskManagerService>.Use(s => s.GetTaskById(content.TaskId.Value));
                    ViewBag.TaskType = task.TaskType;
                }
            }

            List<ListVersionSiteLanguageViewModel> result;

            // Without a content id the rows come from the list alone; with one they are narrowed
            // to that content.
            if (contentId == null)
            {
                result = ServiceHelper<IListManagerService>.Use(s => s.GetListVersionSiteLanguagesByListId(id));
            }
            else
            {
                result = ServiceHelper<IListManagerService>.Use(s => s.GetListVersionSiteLanguagesByListIdContentId(id, contentId.Value));
            }

            // Every row carries the same task type and status, so the grid can decide per row what
            // the user may do.
            foreach (var r in result)
            {
                if (ViewBag.TaskType == null) {
                    r.TaskType = null;
                }
                else {
                    r.TaskType = (TaskType)ViewBag.TaskType;
                }

                r.ListItemTaskStatus = (ListItemTaskStatus)ViewBag.ListItemTaskStatus ;
            }

            // The rows are built from a new, empty request instead of the incoming one, so they
            // come back unpaged. Total is the full row count.
            var dataSourceResult = result.ToDataSourceResult(new DataSourceRequest());
            dataSourceResult.Total = result.Count;
            return Json(dataSourceResult);
        }
 
        [HttpPost]
        public ActionResult UnPublish(int listId, string contentId)
        {
            // The content id arrives as a string here, and Guid.Parse throws a FormatException if
            // it is not a valid GUID.
            var ur = ServiceHelper<IListManagerService>.Use(s => s.UnPublishListItem(listId,Guid.Parse(contentId),UserId));
            return Json(ur);
        }

        [HttpPost]
        public ActionResult Delete(int listId, Guid contentId)
        {
            var ur = ServiceHelper<IListManagerService>.Use(s => s.DeleteListItem(listId, contentId, UserId));
            return Json(ur);
        }

        [HttpPost]
        public ActionResult DeleteSiteLanguage(int listId, Guid contentId, int siteLanguageId)
        {
            var ur = ServiceHelper<IListManagerService>.Use(s=> s.DeleteListItemSiteLanguage(listId, contentId, siteLanguageId, UserId));
            return Json(ur);
        }

        [HttpPost]
        public ActionResult TakeOver(int id, Guid contentId)
        {
            ServiceHelper<ITaskManagerService>.Use(s => s.TakeOver(id, contentId, UserId, JALNOREL.Common.Models.Enumeration.TaskType.ListItem));

            // The success flag is always "1" here, because the take-over result is not read.
            return RedirectToAction("SiteLanguage", new RouteValueDictionary(){{"id",id},{"contentId",contentId},{"success","1"}});
        }

        [HttpPost]
        public ActionResult Reject(int id, Guid contentId)
        {
            var ur = ServiceHelper<IListManagerService>.Use(s => s.RejectListItem(id, contentId, UserId));
            if (ur.ResultType != ResultType.Success)
                NotificationAlert(ur.Alerts);

            // Failed rejections raise their alerts first and redirect with success "0"; success
            // sends "1".
            return RedirectToAction("SiteLanguage", new RouteValueDictionary() { { "id", id }, { "contentId", contentId }, { "success", ur.ResultType == ResultType.Success ? "1" : "0" } });
        }

        /// <summary>
        /// The route uses the action name "Versiyonlar", not the method name.
        /// </summary>
        [ActionName("Versiyonlar")]
        public ActionResult ListItemVersions(int id, Guid contentId)
        {
            ViewBag.ListId = id;

            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListItemHistory(id, contentId));

            // The view is named explicitly because the default lookup would use the action name
            // "Versiyonlar".
            return View("ListItemVersions", list);
        }
    }
}

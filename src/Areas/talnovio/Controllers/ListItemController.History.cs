/*
 * History actions for a list's items, used by a list item editor. ListItemHistory and View both
 * build a ListItemEditViewModel from the list, its columns, its relations and one item's stored
 * field values; View reads the version tied to a bundleGuid. SiteLanguageHistory renders a page,
 * and SiteLanguageHistory_Read feeds that page's Kendo grid with the site languages found for the
 * same list and bundle. FilterSiteLanguage supplies a partial view of the active site languages.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using JALNOREL.Common;
using JALNOREL.Common.Globalization;
using JALNOREL.Common.Models;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;
using Jalnorel.UI.Framework.Authorization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using System;
namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        //Listelerin tarihçelerini gönderir
        public ActionResult ListItemHistory(int id, Guid contentId, Guid siteLanguageId)
        {
            ViewBag.ListId = id;
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));

            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));
            var foreignKeys = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(id));
            ViewBag.ListName = list.Title;

            var model = new ListItemEditViewModel
            {
                ListId = id,
                ContentId = contentId,
                SiteLanguageId = siteLanguageId,
                ListColumns = listColumns,
                ForeignKeys = foreignKeys
            };

            // The task status depends on the current UserId, so two users opening the same item
            // can get different errors below.
            model.ListItemTaskStatus = ServiceHelper<ITaskManagerService>.Use(s => s.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, UserId));



            // These errors only mark ModelState; the method goes on, and the view is still
            // rendered with the model.
            if (model.ListItemTaskStatus == ListItemTaskStatus.LockedByOtherUser)
            {
                ModelState.AddModelError("", "Bu içerikte devam eden bir çalışma var".Localize().ToHtmlString());
            }

            if (model.ListItemTaskStatus == ListItemTaskStatus.NotInWorkflow)
            {
                ModelState.AddModelError("", "İş akışına dahil olmadığınız için işlem yapmanız mümkün olmayacak.".Localize().ToHtmlString());
            }

            var fieldvalues = ServiceHelper<IListManagerService>.Use(s => s.GetListItemByListIdContentIdSitelanguageId(id, contentId, siteLanguageId));



            // The item's "Id" entry becomes the version id; Int32.Parse throws if that value is
            // not a numeric string.
            model.ListItemVersionId = Int32.Parse(fieldvalues["Id"]);

            // Only entries whose string form equals some column's FieldName are copied, so "Id"
            // and any other non-column entries are left out of FieldValues.
            foreach (var fieldValue in fieldvalues)
            {
                var listColumn = listColumns.FirstOrDefault(c => c.FieldName == fieldValue.ToString());
                if (listColumn != null)
                {
                    // Values are keyed by "Field" plus the column id, e.g. a column with Id 7 is
                    // stored under "Field7".
                    model.FieldValues.Add("Field" + listColumn.Id, fieldvalues[fieldValue.ToString()]);
                }
            }

            return View(model);
        }
        //Listelerin tarihçelerini gönderir
        public ActionResult SiteLanguageHistory(int id, string bundleGuid)
        {
            ViewBag.ListId = id;
            ViewBag.BundleGuid = bundleGuid;

            var siteLanguages = ServiceHelper<IListManagerService>.Use(s => s.GetListHistorySiteLanguagesByListIdBundleGuid(id, bundleGuid));
            // With no history entries, ViewBag.ContentId is never set, and the view gets no
            // content id.
            if (siteLanguages.Any())
            {
                ViewBag.ContentId = siteLanguages[0].ContentId;
            }
            return View();
        }

        public ActionResult SiteLanguageHistory_Read([DataSourceRequest]DataSourceRequest request, int id, string bundleGuid)
        {
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));
            var siteLanguages = ServiceHelper<IListManagerService>.Use(s => s.GetListHistorySiteLanguagesByListIdBundleGuid(id, bundleGuid));


            DataSourceResult result = siteLanguages.ToDataSourceResult(new DataSourceRequest());
            // Total is set to the number of entries the service returned, so the grid's count
            // covers every history language for this list and bundle.
            result.Total = siteLanguages.Count;
            return this.Json(result);
        }

        //Listelerin hangi tarihteki halini istiyorsa getirir 
        public ActionResult View(int id, Guid contentId, Guid siteLanguageId, string bundleGuid)
        {
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));

            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));
            var foreignKeys = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(id));
            ViewBag.ListName = list.Title;
            ViewBag.BundleGuid = bundleGuid;

            var model = new ListItemEditViewModel
            {
                ListId = id,
                ContentId = contentId,
                SiteLanguageId = siteLanguageId,
                ListColumns = listColumns,
                ForeignKeys = foreignKeys
            };

            // Unlike ListItemHistory, the values come from the snapshot matching bundleGuid, and
            // no task status or workflow check is made.
            var fieldvalues = ServiceHelper<IListManagerService>.Use(s => s.GetListItemByListIdContentIdSitelanguageIdBundleGuid(id, contentId, siteLanguageId, bundleGuid));
            
            
            model.ListItemVersionId = Int32.Parse(fieldvalues["Id"]);

            // The same column mapping as in ListItemHistory, so both views read FieldValues under
            // the same "Field" plus id keys.
            foreach (var fieldValue in fieldvalues)
            {
                
                var listColumn = listColumns.FirstOrDefault(c => c.FieldName == fieldValue.ToString());
                if (listColumn != null)
                {
                    model.FieldValues.Add("Field" + listColumn.Id, fieldvalues[fieldValue.ToString()]);
                }
            }
            // The argument is a model object, so this resolves to the base controller's
            // View(object) overload rather than this action.
            return View(model);
        }

        /// <summary>
        /// Child-action only: it is rendered from inside another view and cannot be requested on
        /// its own.
        /// </summary>
        [ChildActionOnly]
        public ActionResult FilterSiteLanguage()
        {
            return PartialView(ServiceHelper<ISiteManagerService>.Use(s => s.GetActiveSiteLanguages()));
        }
    }
}

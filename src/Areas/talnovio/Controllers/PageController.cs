/*
 * Serves the admin screens that manage a site's page tree and each page's plugin settings. Index
 * picks the working site language, keeps it in session and fills the language drop-down.
 * GetTreeList returns one level of the tree per call, starting from a synthetic root node.
 * IndexDetail, SavePage, Delete, ItemCopy and SaveNode read and write single pages through
 * IPageManagerService, and SavePage falls back to the session language that Index stores. The
 * PageObject pair loads and saves a page plugin's properties, turning Boolean properties to and
 * from "1"/"0" strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using JALNOREL.Common.Extension;
using Jalnorel.UI.Framework.Authorization;
using Jalnorel.UI.Framework.Helper;
using Jalnorel.UI.Framework.Services;
using JALNOREL.Common.Models.ViewModels;


using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;

using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using System.IO;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    [Secure]
    public class PageController : BaseController
    {
        public ActionResult Index(int? siteLanguageId)
        {
            #region check selected site and language

            // A missing or zero id selects the first active language the service returns.
            if (!siteLanguageId.HasValue || siteLanguageId == 0)
            {
                var languages = ServiceHelper<ISiteManagerService>.Use(s => s.GetActiveSiteLanguages());

                siteLanguageId = languages[0].Id;
            }

            #endregion

            // SavePage reads this session value when a posted page carries no language.
            System.Web.HttpContext.Current.Session["SiteLanguageId"] = siteLanguageId;

            List<SelectListItem> langList = ServiceHelper<ISiteManagerService>.Use(service => service.GetActiveSiteLanguages())
                .Select(s => new SelectListItem { Value = s.Id.ToString(), Text = s.Title })
                .ToList();

            ViewBag.Languages = langList;

            return View();
        }

        [HttpGet]
        public JsonResult GetTreeList(int? siteLanguageId, int? nullableId)
        {
            // With no node id this is the first tree request, so only the synthetic root is
            // returned.
            if (!nullableId.HasValue)
            {
                var list = new List<PageViewModel>();

                // The root has NullableId 0, and top-level pages get ParentPageId 0 below, so they
                // attach under it on the client.
                list.Add(new PageViewModel { NullableId = 0, ParentPageId = -1, Title = "Çoklu Site Yönetimi", HasChildren = true });

                return Json(list, JsonRequestBehavior.AllowGet);
            }

            // Node 0 is the synthetic root, so its children are requested with a null parent,
            // meaning top-level pages.
            if (nullableId == 0)
                nullableId = null;

            var pages = ServiceHelper<IPageManagerService>.Use(s => s.GetChildPages(siteLanguageId, nullableId, UserId));

            foreach (var item in pages)
            {
                item.ParentPageId = item.ParentPageId ?? 0;
                // The added markup starts by closing a span, so it expects Title to sit inside an
                // open span on the client; FullPath is shown in a second span with class
                // tree-detail-text.
                item.Title = item.Title + "</span><span class='tree-detail-text'>" + item.FullPath;
            }

            JsonResult jsonResult = Json(pages, JsonRequestBehavior.AllowGet);
            // Raises the serializer's length limit so a large level of the tree is not rejected.
            jsonResult.MaxJsonLength = int.MaxValue;

            return jsonResult;
        }

        public ActionResult IndexDetail(int id, int? parentPageId)
        {
            #region Layout list

            // Layout choices are the .cshtml file names in the template folder without extension,
            // so "Main.cshtml" gives text and value "Main".
            List<String> layout_Collection = Directory.GetFiles(HttpContext.Server.MapPath("~/Templates/Default/Layouts/"), "*.cshtml").ToList<String>();
            List<SelectListItem> layout_List = new List<SelectListItem>();

            foreach (var item in layout_Collection)
            {

                SelectListItem layout_Item = new SelectListItem();
                layout_Item.Text = Path.GetFileNameWithoutExtension(item);
                layout_Item.Value = Path.GetFileNameWithoutExtension(item);
                layout_List.Add(layout_Item);

            }

            ViewBag.LayoutList = layout_List;

            #endregion

            #region SiteLanguage

            {
                // A language with a slug is shown with it in brackets, for example "English (en)",
                // and one without a slug shows only its title.
                List<SelectListItem> siteLangList = ServiceHelper<ISiteManagerService>.Use(s => s.GetActiveSiteLanguages())
                    .Select(s => new SelectListItem { Text = s.Title + (String.IsNullOrEmpty(s.Slug) ? "" : " (" + s.Slug + ")"), Value = s.Id.ToString() })
                    .ToList();
                ViewBag.SiteLanguageList = siteLangList;
            }
            #endregion

            #region Lists
            {
                List<SelectListItem> lists = ServiceHelper<IListManagerService>.Use(i => i.GetAllList()).Select(p => new SelectListItem
                {
                    Text = p.Title,
                    Value = p.Id.ToString(CultureInfo.InvariantCulture)
                }).ToList();

                // Puts a "Seçiniz" placeholder with a null value at the top of the list.
                lists.Insert(0, new SelectListItem() { Text = "Seçiniz", Value = null });
                ViewBag.Lists = lists;
            }
            #endregion

            #region View

            // Id 0 means a new page, and the form opens blank except for any parent chosen in the
            // tree.
            if (id == 0)
            {
                PageViewModel pageViewModel = new PageViewModel();
                if (parentPageId != null)
                {
                    pageViewModel.ParentPageId = parentPageId;

                    return PartialView("IndexDetail", pageViewModel);
                }
                return PartialView("IndexDetail", pageViewModel);
            }

            var model = ServiceHelper<IPageManagerService>.Use(s => s.GetPageByPageId(id));

            return PartialView("IndexDetail", model);

            #endregion
        }

        /// <summary>
        /// Request validation is turned off so fields can carry HTML.
        /// </summary>
        [ValidateInput(false)]
        [HttpPost]
        public ActionResult SavePage(PageViewModel pageViewModel)
        {
            // Starts true so the insert path passes the check below, which only an Update
            // returning false can fail.
            bool update = true;
            bool isInserted = false;

            pageViewModel.CreatedBy = UserId;
            pageViewModel.UpdatedBy = UserId;

            // A parent of 0 from the form means the tree root, stored as no parent.
            if (pageViewModel.ParentPageId == 0)
                pageViewModel.ParentPageId = null;

            if (pageViewModel.SiteLanguageId == 0)
                pageViewModel.SiteLanguageId = System.Web.HttpContext.Current.Session["SiteLanguageId"].ToInt();

            // A non-zero Id updates the existing page, and zero inserts a new one and takes the
            // returned model with its new Id.
            if (pageViewModel.Id != 0)
            {
                update = ServiceHelper<IPageManagerService>.Use(s => s.Update(pageViewModel));
            }
            else
            {
                pageViewModel = ServiceHelper<IPageManagerService>.Use(s => s.Insert(pageViewModel));

                isInserted = true;
            }

            // A null result from Insert or a false result from Update falls through to the error
            // JSON.
            if (pageViewModel != null)
            {
                if (update)
                {
                    // On success the browser is sent to the detail view of the saved page, with
                    // isInserted in the route values.
                    return RedirectToAction("IndexDetail", new { id = pageViewModel.Id, isInserted = isInserted });
                }
            }

            return Json(new { Status = false, Message = "Page kaydedilirken bir hata oluştu." });
        }

        [HttpPost]
        public ActionResult Delete(int id)
        {
            // The page is loaded first because the service's Delete takes the model, and an
            // unknown id gets a "not found" reply.
            var model = ServiceHelper<IPageManagerService>.Use(s => s.GetPageByPageId(id));

            if (model != null)
            {
                var isDeleted = ServiceHelper<IPageManagerService>.Use(s => s.Delete(model));

                if (isDeleted)
                    return Json(new { Status = true, Message = "" });

                return Json(new { Status = false, Message = "Page silerken bir hata oluştu." });
            }
            else
            {
                return Json(new { Status = false, Message = "Page bulunmadı." });
            }

        }

        [HttpPost]
        public ActionResult ItemCopy(int id)
        {
            var pageViewModel = ServiceHelper<IPageManagerService>.Use(s => s.GetPageByPageId(id));
            if (pageViewModel == null)
                return Json(new { Status = false, Message = "Page bulunmadı." });

            // Clearing Id makes Insert create a new page instead of touching the source.
            pageViewModel.Id = 0;

            DateTime now = DateTime.Now;
            // Time parts are joined without padding, so month 1 with day 11 and month 11 with day
            // 1 both give "111".
            pageViewModel.Title += "_Kopya" + now.Year.ToString() + now.Month.ToString() + now.Day.ToString() + now.Hour.ToString() + now.Minute.ToString() + now.Second.ToString();

            pageViewModel = ServiceHelper<IPageManagerService>.Use(s => s.Insert(pageViewModel));

            if (pageViewModel.Id != 0)
            {
                return Json(new { Status = true, Message = "" });
            }

            return Json(new { Status = false, Message = "Kopyalama işlemi esnasında hata oluştu." });


        }

        /// <summary>
        /// Moves a page in the tree: a reportsTo of null or 0 makes it top-level, and order sets
        /// its place among its siblings.
        /// </summary>
        public void SaveNode(int id, int? reportsTo, int order = 0)
        {
            var model = ServiceHelper<IPageManagerService>.Use(s => s.GetPageByPageId(id));

            if (reportsTo != null && reportsTo != 0)
                model.ParentPageId = reportsTo.Value;
            else
                model.ParentPageId = null;

            model.Order = order;

            ServiceHelper<IPageManagerService>.Use(s =>
            {
                s.Update(model);
            });
        }

        [HttpGet]
        public JsonResult GetPageById(int pageId)
        {
            // Uses the service's GetPageById, which is a different call from the GetPageByPageId
            // used elsewhere here.
            var model = ServiceHelper<IPageManagerService>.Use(service => service.GetPageById(pageId));

            return Json(model, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public JsonResult GetListById(int id)
        {
            var model = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));
            return Json(model, JsonRequestBehavior.AllowGet);
        }

        #region Edit Page Settings

        /// <summary>
        /// Reads the ListName and TableName filter values from the grid request and asks for one
        /// page of lists.
        /// </summary>
        public ActionResult Index_Read([DataSourceRequest]DataSourceRequest request)
        {
            string listName = KendoHelper.GetFilterValue(request.Filters, "ListName");
            string tableName = KendoHelper.GetFilterValue(request.Filters, "TableName");

            var data = ServiceHelper<IListManagerService>.Use(s => s.GetPagedListByFilter(listName, tableName, request.Page, request.PageSize, UserId));

            // Total comes from the service's TotalCount, not from the length of the current page,
            // so the grid can show all page links.
            DataSourceResult result = new DataSourceResult
            {
                Data = data,
                Total = data.TotalCount
            };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Lists()
        {
            return PartialView("Lists");
        }
        #endregion

        #region Page Object

        public ActionResult PageObject(int id)
        {
            var pageObject = ServiceHelper<IPageManagerService>.Use(s => s.GetPagePluginById(id));

            if (pageObject != null)
            {
                // Properties are filled by PluginService, and Boolean ones keep their value as the
                // string "1" or something else.
                pageObject.PluginProperties = PluginService.Instance.GetProperties(pageObject);

                foreach (var item in pageObject.PluginProperties)
                {
                    if (item.Type == "Boolean")
                    {
                        // Only "1" counts as true, so any other stored value shows as unchecked.
                        item.BooleanValue = item.StringValue == "1";
                    }
                }
            }

            return PartialView(pageObject);
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult PageObject(PagePluginViewModel model)
        {
            // The stored plugin is loaded and only visibility, order and cache settings are copied
            // from the form, leaving its other fields as stored.
            var pageObject = ServiceHelper<IPageManagerService>.Use(s => s.GetPagePluginById(model.Id));

            if (pageObject != null)
            {
                pageObject.IsVisible = model.IsVisible;
                pageObject.Order = model.Order;
                pageObject.OutputCacheDuration = model.OutputCacheDuration;
                pageObject.IsOutputCacheParametrized = model.IsOutputCacheParametrized;
                
                pageObject = ServiceHelper<IPageManagerService>.Use(s=> s.UpdatePagePlugin(pageObject));
            }
            else
            {
                return HttpNotFound();
            }
            
            pageObject.PluginProperties = new List<PagePluginPropertyViewModel>();
            foreach (var item in model.PluginProperties)
            {
                // Checkbox values go back to the "1"/"0" strings that the GET action reads.
                if (item.Type == "Boolean") item.StringValue = item.BooleanValue ? "1" : "0";


                // A property with an Id is updated in place, and one without an Id is inserted as
                // a new row tied to this plugin by PagePluginId and Key.
                if (item.Id != 0)
                {
                    var pluginProperty = ServiceHelper<IPageManagerService>.Use(s => s.GetPagePluginPropertyById(item.Id));
                    pluginProperty.Value = item.StringValue;

                    pluginProperty = ServiceHelper<IPageManagerService>.Use(s => s.UpdatePagePluginProperty(pluginProperty));
                }
                else
                {
                    var pluginProperty = new PagePluginPropertyViewModel();
                    pluginProperty.PagePluginId = model.Id;
                    pluginProperty.Key = item.Key;
                    pluginProperty.Value = item.StringValue;


                    pluginProperty = ServiceHelper<IPageManagerService>.Use(s => s.InsertPagePluginProperty(pluginProperty));
                }

                pageObject.PluginProperties.Add(item);
            }

            // Clears posted values so they do not override model values if a view is rendered for
            // this request.
            ModelState.Clear();

            // Returns to the referring path, which drops any query string, or to Index when there
            // is no referrer.
            return Redirect(Request.UrlReferrer != null ? Request.UrlReferrer.AbsolutePath : Url.Action("Index"));
        }


        #endregion

    }
}

/*
 * Serves the admin screens that define a list: the list record itself, its columns, role
 * permissions, workflow steps and relations to other lists. All data goes through the list,
 * workflow and role manager services via ServiceHelper. Grid endpoints take a Kendo
 * DataSourceRequest and return DataSourceResult JSON. Column edits are staged in session under a
 * per-list key: ListColumn_Read loads and caches the columns, each marked with a RowState.
 * ListColumnInfoDetailPost adds or changes entries in that cached list, and the POST
 * ListColumnInfo sends the whole list to UpdateListColumns and then clears the key. Creating a
 * list also creates a permission and a first workflow step for the current user's role.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using JALNOREL.Common.Globalization;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;
using Jalnorel.UI.Framework.Authorization;
using Jalnorel.UI.Framework.Helper;
using Jalnorel.UI.Framework.Web.Mvc.Result;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    /// <summary>
    /// UserId and RoleId, used throughout for audit stamps and default permissions, come from
    /// BaseController.
    /// </summary>
    [Secure]
    public class ListController : BaseController
    {
        #region Const
        /// <summary>
        /// Prefix of the session key that holds a list's staged columns. The list id is appended,
        /// so list 7 uses "tmpListColumn7" and each list keeps its own staged set within one
        /// session.
        /// </summary>
        const string ListColumnSessionKey = "tmpListColumn";
        #endregion

        #region ActionMethods

        #region Index
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Loads the list by id and renders it with the GeneratedDataSource view.
        /// </summary>
        public ActionResult GeneratedDataSource(int listId)
        {
            var model = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            return View(model);
        }


        /// <summary>
        /// Reads the ListName and TableName filter values from the grid request and passes them to
        /// the service with the requested page. The page size is fixed at 999 rather than taken
        /// from the request, and the query is scoped by UserId.
        /// </summary>
        public ActionResult Index_Read([DataSourceRequest] DataSourceRequest request)
        {
            var listName = KendoHelper.GetFilterValue(request.Filters, "ListName");
            var tableName = KendoHelper.GetFilterValue(request.Filters, "TableName");
            var result = ServiceHelper<IListManagerService>.Use(s => s.GetPagedListByFilter(listName, tableName, request.Page, 999, UserId));
            // Total comes from the service's TotalCount, not from the number of rows on this page,
            // so the grid can show the full result size.
            var dataSourceResult = new DataSourceResult { Data = result, Total = result.TotalCount };
            return Json(dataSourceResult, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region ListInfo
        public ActionResult ListInfo(int listId)
        {

            ListViewModel model = new ListViewModel();

            // Id 0 means a new list, so the form starts from an empty model with Type preset to 1.
            // Any other id loads the stored list.
            if (listId == 0)
            {
                model = new ListViewModel { Type = 1 };
            }
            else
            {
                model = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            }

            return View(model);
        }


        /// <summary>
        /// Validation collects every error before checking ModelState, so the user sees all
        /// messages at once. Title is required on both insert and update; table name and list type
        /// are only checked when Id is 0.
        /// </summary>
        [HttpPost]
        public ActionResult ListInfo(ListViewModel model)
        {
            if (string.IsNullOrEmpty(model.Title))
            {
                ModelState.AddModelError("", "Başlık alanı boş geçilemez".Localize().ToHtmlString());
            }

            if (model.Id == 0 && string.IsNullOrEmpty(model.TableName))
            {
                ModelState.AddModelError("", "Tablo adı alanı boş geçilemez".Localize().ToHtmlString());
            }

            if (model.Id == 0 && model.Type == 0)
            {
                ModelState.AddModelError("", "Liste Tipini Seçmeniz Gerekmektedir".Localize().ToHtmlString());
            }

            // Table names that match a reserved column name or a system table name are refused.
            // IndexOf uses default string equality, which is case-sensitive: "Id" is rejected, but
            // "id" is not matched by this check.
            List<string> BannedTableName = new List<string> {
				"Id","Title","Order","SortOrder","IsActive","IsUnlimited","CreatedBy","CreateDate","UpdatedBy","UpdateDate","ListId","SiteLanguageId","SiteId","ContentId",
				"List","ListPermission","ListColumn","Content","User","Slug","RouteValue"
						};

            if (BannedTableName.IndexOf(model.TableName) >= 0)
            {
                ModelState.AddModelError("", "Bu kelimeyi tablo adı olarak kullanmanıza izin verilmedi".Localize().ToHtmlString());
            }

            // On any validation error, the form is redisplayed with the posted model so the user
            // keeps their input.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                // Update stamps and IsActive = true are set before branching, so both the update
                // and the insert path save the list as active.
                model.UpdatedBy = UserId;
                model.UpdateDate = DateTime.Now;
                model.IsActive = true;

                // A nonzero Id is an update. The service returns the saved list, and the browser
                // is redirected to that list's info page.
                if (model.Id != 0)
                {
                    // update
                    var content = ServiceHelper<IListManagerService>.Use(s => s.ListUpdate(model));
                    return RedirectToAction("ListInfo", "List", new { ListId = content.Id });
                }

                // insert
                model.CreatedBy = UserId;
                // Creation stamps are set only on the insert path.
                model.CreateDate = DateTime.Now;

                var returnModel = ServiceHelper<IListManagerService>.Use(s => s.InsertList(model));

                // A non-null insert result gets a permission row for the current role with read,
                // change and delete all allowed. It also gets a first workflow step for that role,
                // with Order 0 and IsEdit false.
                if (returnModel != null)
                {
                    ServiceHelper<IListManagerService>.Use(e => e.InsertListPermission(new ListPermissionViewModel()
                    {
                        ListId = returnModel.Id,
                        RoleId = RoleId,
                        AllowRead = true,
                        AllowDelete = true,
                        AllowChange = true,
                        CreateBy = UserId,
                        CreateDate = DateTime.Now,
                        UpdateBy = UserId,
                        UpdateDate = DateTime.Now
                    }));


                    // The step's Title is the role's title, fetched with a nested role service
                    // call inside the initializer.
                    ServiceHelper<IWorkflowManagerService>.Use(e => e.InsertListWorkflow(new ListWorkflowViewModel()
                    {
                        CreateDate = DateTime.Now,
                        CreateBy = UserId,
                        ListId = returnModel.Id,
                        RoleId = RoleId,
                        Title = ServiceHelper<IRoleManagerService>.Use(s => s.GetRoleById(RoleId).Title),
                        IsEdit = false,
                        Order = 0,
                        UpdateBy = UserId,
                        UpdateDate = DateTime.Now
                    }));
                    // When model.Id is 0, the Redirect view is rendered with the new list's
                    // ListItem index path as its model string. Otherwise the browser is redirected
                    // to the new list's info page.
                    if (model.Id == 0)
                    {
                        return View("Redirect", null, "/talnovio/ListItem/Index/" + returnModel.Id);
                    }
                    return RedirectToAction("ListInfo", "List", new { ListId = returnModel.Id });
                }

                // A null insert result is turned into an exception, so the catch below reports it
                // the same way as a service failure.
                throw new Exception("Liste / Liste Yetkisi / Liste İş Akışı'nda hata".Localize().ToHtmlString());
            }
            catch (Exception ex)
            {
                // Any exception, including ones from the service calls, becomes a model error on
                // the redisplayed form and is not rethrown.
                ModelState.AddModelError("", ex.Message);
                return View(model);
            }
        }
        #endregion

        #region ListColumnInfo
        [HttpGet]
        public ActionResult ListColumnInfo(int listId)
        {
            // Only the list's title goes into ViewBag; the column grid is filled by
            // ListColumn_Read. listId must match an existing list, because Find returns null when
            // nothing matches.
            var lists = ServiceHelper<IListManagerService>.Use(s => s.GetAllList());
            ViewBag.HiddenTableTitle = lists.Find(x => x.Id == listId).Title;
            return View();
        }

        /// <summary>
        /// Saves the staged columns. The session list for this listId, with each entry's RowState,
        /// is passed whole to UpdateListColumns.
        /// </summary>
        [HttpPost]
        [ActionName("ListColumnInfo")]
        public ActionResult UpdateListColumnInfo(int listId)
        {
            var listColumns = (List<ListColumnViewModel>)Session[ListColumnSessionKey + listId];
            try
            {
                ServiceHelper<IListManagerService>.Use(s => s.UpdateListColumns(listColumns));
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
            }

            // On a service error, the staged columns stay in session so nothing is lost, and the
            // view is rendered again without a model.
            if (!ModelState.IsValid)
            {
                return View("ListColumnInfo");
            }

            // The key is cleared only after a successful save, so the next ListColumn_Read loads
            // fresh columns from the service.
            Session[ListColumnSessionKey + listId] = null;
            return RedirectToAction("ListColumnInfo", "List", new { ListId = listId });
        }

        public ActionResult ListColumn_Read([DataSourceRequest] DataSourceRequest request)
        {
            List<ListColumnViewModel> columns;
            // The list id comes from the ListId query string, not from a bound parameter.
            // int.Parse throws if it is missing or not a number.
            int listId = int.Parse(HttpContext.Request.QueryString["ListId"]);

            // The first read in a session loads the columns from the service and marks each one
            // UnChanged. Later reads return the staged list, including unsaved Added and Modified
            // rows, so edits survive grid refreshes until they are saved.
            if (Session[ListColumnSessionKey + listId] == null)
            {
                columns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(listId));
                columns.ForEach(q => q.RowState = "UnChanged");

                Session[ListColumnSessionKey + listId] = columns;
            }
            else
            {
                columns = (List<ListColumnViewModel>)Session[ListColumnSessionKey + listId];
            }

            var dataSourceResult = new DataSourceResult { Data = columns };
            // Only Data is set on the result, with no Total, and it is serialized through
            // JsonNetResult rather than Json.
            return new JsonNetResult(dataSourceResult);
        }



        public ActionResult DataType_Read([DataSourceRequest] DataSourceRequest request)
        {
            // Builds the data type dropdown. DataType is formatted with the invariant culture, so
            // option values do not change with the server's locale.
            var values = ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataTypes()).Select(i => new SelectListItem
            {
                Text = i.DataTypeName,
                Value = i.DataType.ToString(CultureInfo.InvariantCulture)
            }).ToList();

            // The placeholder item has a null Value and is inserted at index 0, so it is always
            // the first option.
            values.Insert(0, new SelectListItem { Text = "Seçiniz", Value = null });

            return Json(values, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ListColumnInfoDetail(int listId, int id)
        {
            var columns = (List<ListColumnViewModel>)Session[ListColumnSessionKey + listId];

            // Id 0 opens an empty editor for a new column, with ListId set and IsGrid preset to
            // true. Otherwise the column comes from the staged session list, not the service, so
            // the editor shows any unsaved edits; this expects ListColumn_Read to have filled the
            // key.
            ListColumnViewModel listColumn = id == 0 ? new ListColumnViewModel { ListId = listId, IsGrid = true } : columns.FirstOrDefault(q => q.Id == id);
            return PartialView(listColumn);
        }

        [HttpPost]
        public ActionResult ListColumnInfoDetailPost(ListColumnViewModel model)
        {
            // Title, FieldName and a nonzero Type are required. On any error the editor partial is
            // returned with the posted model.
            if (string.IsNullOrEmpty(model.Title))
            {
                ModelState.AddModelError("", "Başlık alanı boş geçilemez".Localize().ToHtmlString());
            }

            if (string.IsNullOrEmpty(model.FieldName))
            {
                ModelState.AddModelError("", "Field name alanı boş geçilemez".Localize().ToHtmlString());
            }

            if (model.Type == 0)
            {
                ModelState.AddModelError("", "Tip Seçmeniz Gerekmektedir".Localize().ToHtmlString());
            }

            if (!ModelState.IsValid)
            {
                return PartialView("ListColumnInfoDetail", model);
            }

            // Uses the staged list when there is one; otherwise it loads the columns from the
            // service and starts staging from that list.
            var columns = (List<ListColumnViewModel>)Session[ListColumnSessionKey + model.ListId] ?? ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(model.ListId));


            if (model.Id == 0)
            {
                // A new column gets a temporary id one higher than the largest staged id. For
                // example, ids 3, 5 and 9 give 10. DefaultIfEmpty makes an empty list yield 0, so
                // the first column gets 1.
                int id = columns.Select(q => q.Id).DefaultIfEmpty().Max() + 1;
                // The new entry copies every posted field, including the posted audit fields, and
                // is marked "Added" so it is recognised as new within the staged set.
                columns.Add(new ListColumnViewModel
                {
                    Title = model.Title,
                    FieldName = model.FieldName,
                    ListId = model.ListId,
                    Type = model.Type,
                    DecimalDigitCount = model.DecimalDigitCount,
                    IsMultiLanguage = model.IsMultiLanguage,
                    IsUnique = model.IsUnique,
                    IsUniquification = model.IsUniquification,
                    MinLength = model.MinLength,
                    MaxLength = model.MaxLength,
                    IsReadOnly = model.IsReadOnly,
                    IsHidden = model.IsHidden,
                    IsSystem = model.IsSystem,
                    IsUnLimited = model.IsUnLimited,
                    IsFilter = model.IsFilter,
                    IsRequired = model.IsRequired,
                    IsGrid = model.IsGrid,
                    IsAutoGenerated = model.IsAutoGenerated,
                    AutoGenerateColumnName = model.AutoGenerateColumnName,
                    AutoGenerateRegEx = model.AutoGenerateRegEx,
                    DefaultValue = model.DefaultValue,
                    SortOrder = model.SortOrder,
                    CreatedBy = model.CreatedBy,
                    CreateDate = model.CreateDate,
                    UpdatedBy = model.UpdatedBy,
                    UpdateDate = model.UpdateDate,
                    DefaultInsertValue = model.DefaultInsertValue,
                    DefaultUpdateValue = model.DefaultUpdateValue,
                    IsStoredInDb = model.IsStoredInDb,
                    RowState = "Added",
                    Id = id
                });
            }
            else
            {
                // Each field of the staged column with this id is overwritten in place, repeating
                // the same lookup for every assignment. Unlike the insert branch, the update
                // stamps use the current user and time instead of the posted values.
                columns.Where(q => q.Id == model.Id).FirstOrDefault().Title = model.Title;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().FieldName = model.FieldName;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().ListId = model.ListId;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().Type = model.Type;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().DecimalDigitCount = model.DecimalDigitCount;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsMultiLanguage = model.IsMultiLanguage;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsUnique = model.IsUnique;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsUniquification = model.IsUniquification;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().MinLength = model.MinLength;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().MaxLength = model.MaxLength;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsReadOnly = model.IsReadOnly;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsHidden = model.IsHidden;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsSystem = model.IsSystem;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsUnLimited = model.IsUnLimited;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsFilter = model.IsFilter;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsRequired = model.IsRequired;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsGrid = model.IsGrid;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsAutoGenerated = model.IsAutoGenerated;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().AutoGenerateColumnName = model.AutoGenerateColumnName;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().AutoGenerateRegEx = model.AutoGenerateRegEx;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().DefaultValue = model.DefaultValue;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().SortOrder = model.SortOrder;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().UpdatedBy = UserId;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().UpdateDate = DateTime.Now;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().DefaultInsertValue = model.DefaultInsertValue;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().DefaultUpdateValue = model.DefaultUpdateValue;
                columns.Where(q => q.Id == model.Id).FirstOrDefault().IsStoredInDb = model.IsStoredInDb;

                // An entry still marked Added keeps that state, so a column created and then
                // edited before saving stays new. Entries in any other state become Modified.
                if (columns.Where(q => q.Id == model.Id).FirstOrDefault().RowState != "Added")
                {
                    columns.Where(q => q.Id == model.Id).FirstOrDefault().RowState = "Modified";
                }
            }

            // Writing the list back also covers the case where it was just loaded from the service
            // and was not yet in session.
            Session[ListColumnSessionKey + model.ListId] = columns;

            // Success returns only a fixed message string as JSON. The staged list is only saved
            // when the POST ListColumnInfo runs.
            return Json("İşlem Başarılı", JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region ListPermission
        public ActionResult ListPermission(int listId)
        {
            // Prepares the permission grid partial: the id of the active role whose Slug is
            // "admin", a dropdown of all active roles, and the list's id and title. First throws
            // if no active role has that slug.
            var roles = ServiceHelper<IRoleManagerService>.Use(s => s.GetActiveRoles());
            var webAdminRoleId = roles.First(r => r.Slug == "admin").Id;
            ViewBag.HiddenAdminRoleId = webAdminRoleId;

            ViewBag.Roles = roles.Select(x => new SelectListItem
            {
                Text = x.Title,
                Value = x.Id.ToString()
            }).ToList();

            ViewBag.HiddenListId = listId;
            var lists = ServiceHelper<IListManagerService>.Use(s => s.GetAllList());
            ViewBag.HiddenTableTitle = lists.Find(x => x.Id == listId).Title;

            // The partial gets an empty model; its rows are loaded afterwards by PermissionRead.
            IEnumerable<ListPermissionViewModel> models = new List<ListPermissionViewModel>();
            return PartialView(models);
        }


        public ActionResult PermissionRead([DataSourceRequest] DataSourceRequest request, int listId)
        {
            var result = ServiceHelper<IListManagerService>.Use(s => s.GetListPermissionByListId(listId));
            // Total is the count of every permission returned for the list. The request's paging
            // and filters are not applied here.
            var dataSourceResult = new DataSourceResult { Data = result, Total = result.Count };
            return Json(dataSourceResult, JsonRequestBehavior.AllowGet);
        }

        public ActionResult EditingInlineUpdate([DataSourceRequest] DataSourceRequest request, ListPermissionViewModel model)
        {
            if (model != null)
            {
                // Normalizes the permission flags. Change implies read, and delete implies both
                // read and change. Traced: delete alone fails the first two checks and the third
                // sets read and change. Delete with read gets change from the second check. Change
                // alone gets read from the first check.
                if (model.AllowChange && !model.AllowRead)
                {
                    model.AllowRead = true;
                }
                if (model.AllowDelete && model.AllowRead)
                {
                    model.AllowChange = true;
                }
                if (model.AllowDelete && !model.AllowChange && !model.AllowRead)
                {
                    model.AllowRead = model.AllowChange = true;
                }

                // Both the creation and update stamps are set to the current user and time on
                // every inline update.
                model.CreateBy = UserId;
                model.CreateDate = DateTime.Now;
                model.UpdateBy = UserId;
                model.UpdateDate = DateTime.Now;
            }

            // The saved row's RoleName is filled from the role service, and the row is returned as
            // a one-item DataSourceResult with any model-state errors.
            var result = ServiceHelper<IListManagerService>.Use(s => s.UpdateListPermission(model));
            result.RoleName = ServiceHelper<IRoleManagerService>.Use(r => r.GetRoleById(result.RoleId)).Title;

            return Json(new[] { result }.ToDataSourceResult(request, ModelState), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes by the posted row's Id. A service failure becomes a model error. The response is
        /// an empty object on success, or the model-state errors otherwise.
        /// </summary>
        public ActionResult EditingInlineDestroy([DataSourceRequest] DataSourceRequest request, ListPermissionViewModel model)
        {
            if (model != null)
            {
                try
                {
                    ServiceHelper<IListManagerService>.Use(s => s.DeleteListPermission(model.Id));
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", "Unable to delete list permission. " + ex.Message);
                }
            }

            return Json(ModelState.IsValid ? new object() : ModelState.ToDataSourceResult());
        }

        /// <summary>
        /// The list id arrives separately as baseListId, and the same flag rules as
        /// EditingInlineUpdate are applied to the posted row.
        /// </summary>
        [HttpPost]
        public ActionResult EditingInlineCreate([DataSourceRequest] DataSourceRequest request, ListPermissionViewModel model, int baseListId)
        {
            ListPermissionViewModel permission = null;

            if (model != null)
            {
                try
                {
                    if (model.AllowChange && !model.AllowRead)
                    {
                        model.AllowRead = true;
                    }
                    if (model.AllowDelete && model.AllowRead)
                    {
                        model.AllowChange = true;
                    }
                    if (model.AllowDelete && !model.AllowChange && !model.AllowRead)
                    {
                        model.AllowRead = model.AllowChange = true;
                    }

                    // A new view model is built, so only the role and the three flags are taken
                    // from the post; ListId comes from baseListId and the stamps come from the
                    // current user and time.
                    permission = new ListPermissionViewModel
                    {
                        ListId = baseListId,
                        RoleId = model.RoleId,
                        AllowRead = model.AllowRead,
                        AllowDelete = model.AllowDelete,
                        AllowChange = model.AllowChange,
                        CreateBy = UserId,
                        CreateDate = DateTime.Now,
                        UpdateBy = UserId,
                        UpdateDate = DateTime.Now
                    };
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", "Unable to insert list permission. " + ex.Message);
                }
            }

            // The inserted row gets its RoleName from the role service before being returned to
            // the grid.
            var result = ServiceHelper<IListManagerService>.Use(s => s.InsertListPermission(permission));
            result.RoleName = ServiceHelper<IRoleManagerService>.Use(r => r.GetRoleById(result.RoleId)).Title;
            return Json(new[] { result }.ToDataSourceResult(request, ModelState), JsonRequestBehavior.AllowGet);
        }



        #endregion

        #region ListWorkflow
        public ActionResult ListWorkflow(int listId)
        {
            var roles = ServiceHelper<IRoleManagerService>.Use(s => s.GetActiveRoles());
            // Here the admin role is found by a lower-cased Title equal to "admin", not by Slug as
            // in ListPermission. First throws if no active role matches.
            var webAdminRoleId = roles.First(r => r.Title.ToLower() == "admin").Id;
            ViewBag.HiddenAdminRoleId = webAdminRoleId;

            ViewBag.Roles = roles.Select(x => new SelectListItem
            {
                Text = x.Title,
                Value = x.Id.ToString()
            }).ToList();

            ViewBag.HiddenListId = listId;
            ViewBag.HiddenTableTitle = ServiceHelper<IListManagerService>.Use(s => s.GetAllList()).Find(x => x.Id == listId).Title;

            // As with permissions, the partial gets an empty model and ListWorkflowRead supplies
            // the rows.
            IEnumerable<ListWorkflowViewModel> models = new List<ListWorkflowViewModel>();
            return PartialView(models);
        }

        public ActionResult ListWorkflowRead([DataSourceRequest] DataSourceRequest request, int listId)
        {
            var result = ServiceHelper<IWorkflowManagerService>.Use(s => s.GetListWorkflowsByListId(listId));
            // Steps are sent sorted by Order, and Total is the count of all steps for the list.
            var dataSourceResult = new DataSourceResult { Data = result.OrderBy(t => t.Order), Total = result.Count };
            return Json(dataSourceResult, JsonRequestBehavior.AllowGet);
        }


        [HttpPost]
        public ActionResult ListWorkflowEditing([DataSourceRequest] DataSourceRequest request, ListWorkflowViewModel model, int baseListId)
        {
            ListWorkflowViewModel listWorkflow;

            // A positive Id loads the stored step from the service and edits it, keeping its
            // creation stamps. Otherwise a new step gets creation stamps. In both cases the posted
            // role, title, IsEdit and Order are copied over, along with baseListId and the update
            // stamps.
            if (model.Id > 0)
            {
                listWorkflow = ServiceHelper<IWorkflowManagerService>.Use(s => s.GetListWorkflowById(model.Id));
            }
            else
            {
                listWorkflow = new ListWorkflowViewModel();
                listWorkflow.CreateDate = DateTime.Now;
                listWorkflow.CreateBy = UserId;

            }

            listWorkflow.ListId = baseListId;
            listWorkflow.RoleId = model.RoleId;
            listWorkflow.Title = model.Title;
            listWorkflow.IsEdit = model.IsEdit;
            listWorkflow.Order = model.Order;
            listWorkflow.UpdateBy = UserId;
            listWorkflow.UpdateDate = DateTime.Now;

            try
            {
                // An Id of 0 or less inserts; anything else updates. The service result replaces
                // model, so the grid receives the saved row, such as a new step with its assigned
                // id. On failure the posted model goes back with the error.
                model = model.Id <= 0
                    ? ServiceHelper<IWorkflowManagerService>.Use(s => s.InsertListWorkflow(listWorkflow))
                    : ServiceHelper<IWorkflowManagerService>.Use(s => s.UpdateListWorkflow(listWorkflow));
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", "Unable to save list workflow. " + ex.Message);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes the workflow step by the posted row's Id. Failures are reported as model errors,
        /// and the response has the same shape as EditingInlineDestroy.
        /// </summary>
        public ActionResult ListWorkflowDestroy([DataSourceRequest] DataSourceRequest request, ListPermissionViewModel model)
        {
            if (model != null)
            {
                try
                {
                    ServiceHelper<IWorkflowManagerService>.Use(s => s.DeleteListWorkflow(model.Id));
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", "Unable to delete list permission. " + ex.Message);
                }
            }

            return Json(ModelState.IsValid ? new object() : ModelState.ToDataSourceResult());
        }
        #endregion

        #region ListRelations
        public ActionResult ListRelation(int listId)
        {
            // Fills the relation editor's ViewBag: this list's table name and title, and a
            // dropdown of all lists sorted by title.
            ViewBag.HiddenListId = listId;
            var lists = ServiceHelper<IListManagerService>.Use(s => s.GetAllList());
            ViewBag.HiddenTableName = lists.Find(x => x.Id == listId).TableName;
            ViewBag.HiddenTableTitle = lists.Find(x => x.Id == listId).Title;
            ViewBag.AllListItems = lists.Select(x => new SelectListItem()
            {
                Text = x.Title,
                Value = x.Id.ToString()
            }).ToList().OrderBy(e => e.Text).ToList();
            // ViewBag is dynamic, so Insert is resolved at runtime on the List<SelectListItem>
            // stored just above. The placeholder is inserted after sorting, so it stays first.
            ViewBag.AllListItems.Insert(0, new SelectListItem()
            {
                Text = "Seçiniz".Localize().ToHtmlString(),
                Value = null
            });

            // Builds a dropdown of this list's columns, keyed by column id and showing FieldName.
            // The Id, ContentId and Title columns are dropped, and the rest are sorted by name,
            // with a placeholder put first.
            ViewBag.ListColumnByListId = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(listId)).Select(x => new SelectListItem()
            {
                Text = x.FieldName,
                Value = x.Id.ToString()
            }).Where(i=>i.Text!= "Id" && i.Text != "ContentId" && i.Text !="Title").ToList().OrderBy(e => e.Text).ToList();
            ViewBag.ListColumnByListId.Insert(0, new SelectListItem()
            {
                Text = "Seçiniz".Localize().ToHtmlString(),
                Value = null
            });

            return View();
        }

        public ActionResult EditingInline_Read([DataSourceRequest] DataSourceRequest request, int listId)
        {
            // Unlike the other read endpoints, ToDataSourceResult applies the request's paging,
            // sorting and filtering in memory.
            var listRelation = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(listId));

            return Json(listRelation.ToDataSourceResult(request));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult EditingInline_Update([DataSourceRequest] DataSourceRequest request, ListRelationViewModel model)
        {
            // The relation is saved only when the model is present and binding succeeded. The
            // posted model is echoed back with any model-state errors.
            if (model != null && ModelState.IsValid)
            {
                ServiceHelper<IListManagerService>.Use(s => s.UpdateListRelation(model));
            }
            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult EditingInline_Destroy([DataSourceRequest] DataSourceRequest request, ListRelationViewModel model)
        {
            if (model != null)
            {
                // Deletes by the posted row's Id, then echoes the row back with the model state.
                ServiceHelper<IListManagerService>.Use(s => s.DeleteListRelation(model.Id));
            }
            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs("POST")]
        public ActionResult EditingInline_Create([DataSourceRequest] DataSourceRequest request, ListRelationViewModel model)
        {
            if (model != null)
            {
                try
                {
                    // On success, model is replaced with the service result, so the grid receives
                    // the stored relation with its new id. A service exception becomes a model
                    // error, and the posted model is returned instead.
                    model = ServiceHelper<IListManagerService>.Use(s => s.InsertListRelation(model));
                    RedirectToAction("ListRelation", "List");

                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", "Unable to insert list relation. " + ex.Message);
                }
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }
        #endregion

        #endregion
    }
}

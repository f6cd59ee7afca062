/*
 * Handles posting a new list item and reopening an item for editing. New turns the posted field
 * values, keyed by column id, into a collection keyed by column field name, and adds entries for
 * fields flagged for removal. It then either inserts the item for the session account or adds and
 * approves it for the current user. On success it moves to the edit screen; on failure the service
 * alerts become model errors and the insert form is rebuilt by PopulateListItemInsertViewModel.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        [HttpPost, ValidateInput(false)]
        public ActionResult New(Guid? contentId, Guid siteLanguageId, string btnAction)
        {
            ViewBag.SiteLanguageId = siteLanguageId;
            ViewBag.ContentId = contentId;

            Guid guidContentId;
            // A parsable posted ContentId overrides the contentId argument, but ViewBag.ContentId
            // above keeps the argument's value.
            if (Guid.TryParse(Request.Form["ContentId"], out guidContentId))
            {
                contentId = guidContentId;
            }

            // The list id comes from route data rather than a parameter; a missing value converts
            // to 0.
            var id = Convert.ToInt32(RouteData.Values["id"]);
            ViewBag.ListId = id;

            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));
            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));
            var fieldvalues = new NameValueCollection();

            // A key such as "Filter-12" or "Field12" is reduced to 12 and mapped to that column's
            // FieldName; empty values are skipped, and a non-numeric remainder or an unknown
            // column id throws.
            foreach (var key in Request.Form.AllKeys.Where(key => key.StartsWith("Field") || key.StartsWith("Filter-")).Where(key => !string.IsNullOrEmpty(Request.Form[key])))
                fieldvalues.Add(listColumns.First(d => d.Id == Int32.Parse(key.Replace("Field", "").Replace("Filter-", ""))).FieldName, Request.Form[key]);

            // Maps a key such as "remove_Field7" to the column with Id 7.
            ListColumnViewModel GetRemoveField(string key) => listColumns.First(d => d.Id == Int32.Parse(key.Replace("remove_Field", "")));

            // Each key starting with "remove" adds the value "remove" under the field name;
            // NameValueCollection keeps it alongside any value already posted for that field.
            foreach (var i in Request.Form.AllKeys.Where(k => k.StartsWith("remove")).Select(GetRemoveField))
                fieldvalues.Add(i.FieldName, "remove");

            // Only the "Kaydet" button value takes the insert path; any other value, null
            // included, adds and approves.
            if (btnAction == "Kaydet")
            {
                var getInsertResult = ServiceHelper<IListManagerService>.Use(s =>
                {
                    // The session account is read inside the service call; a null result here is
                    // turned into a 401 below.
                    var account = System.Web.HttpContext.Current.Session["Account"] as AccountViewModel;
                    if (account == null)
                        return null;

                    // The language id is taken from the posted form, not the siteLanguageId
                    // argument, and Guid.Parse throws if it is missing or malformed.
                    return s.InsertListItem(id, contentId, Guid.Parse(Request.Form["SiteLanguageId"]), fieldvalues, account.User, Request.Files);
                });

                if (getInsertResult == null)
                    return new HttpUnauthorizedResult();

                if (getInsertResult.ResultType == ResultType.Success)
                    return RedirectToAction("Edit", new RouteValueDictionary { { "id", id }, { "contentId", getInsertResult.ContentId }, { "siteLanguageId", siteLanguageId }, { "success", "1" } });
                else
                {
                    foreach (var alert in getInsertResult.Alerts)
                        ModelState.AddModelError("", alert.Message);

                    return View(PopulateListItemInsertViewModel(id));
                }
            }
            else
            {
                // This path uses the list's table name and UserId instead of the session account,
                // and its result is not checked for null.
                var getInsertResult = ServiceHelper<IListManagerService>.Use(s => s.AddAndApproveListItem(list.TableName, contentId, Guid.Parse(Request.Form["SiteLanguageId"]), fieldvalues, UserId, Request.Files));
                if (getInsertResult.ResultType == ResultType.Success)
                {
                    NotificationAlert(getInsertResult.Alerts);
                    // Renders the Edit view directly with success flag "1" instead of redirecting
                    // as the insert path does.
                    var model = GetListItemEditViewModel(id, getInsertResult.ContentId, siteLanguageId, "1");

                    return View("Edit", model);
                }
                else
                {
                    foreach (var alert in getInsertResult.Alerts)
                        ModelState.AddModelError("", alert.Message);

                    return View(PopulateListItemInsertViewModel(id));
                }
            }
        }


        /// <summary>
        /// Rebuilds the insert form from the list's editable, visible columns and its relations.
        /// </summary>
        private ListItemInsertViewModel PopulateListItemInsertViewModel(int id, bool isGet = false)
        {
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));

            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));
            var foreignKeys = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(list.Id));

            ViewBag.ListId = id;

            var model = new ListItemInsertViewModel
            {
                ListColumns = listColumns.Where(d => !d.IsReadOnly && !d.IsHidden).ToList(),
                ForeignKeys = foreignKeys,
            };

            var listPermissions = ServiceHelper<IListManagerService>.Use(s => s.GetListPermissionByListId(id));
            // All permissions start false, and each becomes true when any role of the current user
            // grants it.
            model.ListPermission = new ListPermissionModel()
            {
                AllowRead = false,
                AllowChange = false,
                AllowDelete = false,
            };
            foreach (var listPermission in listPermissions.Where(lp => Roles.Select(r => r.RoleId).Contains(lp.RoleId)))
            {
                if (!model.ListPermission.AllowRead && listPermission.AllowRead)
                    model.ListPermission.AllowRead = true;
                if (!model.ListPermission.AllowChange && listPermission.AllowChange)
                    model.ListPermission.AllowChange = true;
                if (!model.ListPermission.AllowDelete && listPermission.AllowDelete)
                    model.ListPermission.AllowDelete = true;
            }

            // On postback the posted form is handed back so the redisplayed form keeps what was
            // entered.
            if (!isGet)
                model.FieldValues = Request.Form;

            return model;
        }

        [ValidateInput(false)]
        public ActionResult Edit(int id, Guid contentId, Guid siteLanguageId)
        {
            // Flag "0" opens the edit view without the success state that "1" carries after a
            // save.
            var model = GetListItemEditViewModel(id, contentId, siteLanguageId, "0");
            return View(model);

        }
    }
}

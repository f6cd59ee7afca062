/*
 * Handles the posted edit form for a list item and serves its stored files. The post action
 * branches on the submit button's value: "Düzenle" takes over the item's task, "Reddet" rejects
 * it, and "Kaydet" or "Onayla" save or approve the posted field values. The post action and
 * GetListItemEditViewModel each load the list, its columns and relations through ServiceHelper.
 * Each derives the user's rights by OR-ing the flags of every list permission whose RoleId is in
 * Roles. A clean save returns a model rebuilt from stored data; otherwise the posted values are
 * redisplayed, with file fields refreshed from storage.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using JALNOREL.Common.Helper;
using JALNOREL.Common.Models;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;
using JALNOREL.Common.Extension;
using JALNOREL.Common.Globalization;
using Mcms.Sdk;
using System.IO;


namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        /// <summary>
        /// ValidateInput(false) lets form values containing markup reach the action instead of
        /// being rejected by ASP.NET request validation.
        /// </summary>
        [ValidateInput(false)]
        [HttpPost]
        public ActionResult Edit(int id, Guid contentId, Guid siteLanguageId, string btnAction)
        {

            //Listeyi getir
            //Listeye ait alanları getir
            //Listeye ait ilişkileri getir
            var list = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListById(id); });
            // Columns stay unfiltered here so posted ids of hidden columns still resolve; only the
            // model's ListColumns drops hidden ones.
            var listColumns = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListColumnsByListId(id); });
            var listRelations = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListRelationByListId(id); });
            // The null-conditional leaves ListName null when GetListById returns no list.
            ViewBag.ListName = list?.Title;
            var model = new ListItemEditViewModel
            {
                ListId = id,
                ContentId = contentId,
                SiteLanguageId = siteLanguageId,
                ListColumns = listColumns.Where(l => !l.IsHidden).ToList(),
                ForeignKeys = listRelations,
                Success = "1"
            };

            if (btnAction == "Düzenle")
            {
                // The TakeOver result is not inspected, so this branch always redirects to Edit
                // with success "1".
                ServiceHelper<ITaskManagerService>.Use((s) => { return s.TakeOver(id, contentId, UserId, TaskType.Content); });
                return RedirectToAction("Edit", new RouteValueDictionary { { "id", id }, { "contentId", contentId }, { "siteLanguageId", siteLanguageId }, { "success", "1" } });
            }

            if (btnAction == "Reddet")
            {
                var rejectResult = ServiceHelper<IListManagerService>.Use((s) => { return s.RejectListItem(id, contentId, UserId); });
                if (rejectResult.ResultType != ResultType.Success)
                    NotificationAlert(rejectResult.Alerts);
                // success becomes "1" or "0" from the reject result; alerts are raised only when
                // the result is not Success.
                return RedirectToAction("Edit", new RouteValueDictionary { { "id", id }, { "contentId", contentId }, { "siteLanguageId", siteLanguageId }, { "success", rejectResult.ResultType == ResultType.Success ? "1" : "0" } });
            }

            if (btnAction == "Kaydet" || btnAction == "Onayla")
            {

                // Bütün formdaki tüm verileri textbox ın name'sini taşıyan Field ile string fieldValue olarak gelir
                var fieldvalues = new NameValueCollection();
                // A key like "Field12" or "Filter-12" loses both prefixes to give column id 12.
                // fieldvalues is keyed by the column's FieldName for the service, while
                // model.FieldValues keeps the original form key for the view.
                foreach (var key in Request.Form.AllKeys)
                {

                    if (key.StartsWith("Field") || key.StartsWith("Filter-"))
                    {
                        // First throws when no column, hidden or not, has the parsed id, and
                        // int.Parse throws on a non-numeric remainder.
                        var field = listColumns.First(d => d.Id == int.Parse(key.Replace("Field", "").Replace("Filter-", "")));
                        var fieldValue = Request.Form[key].IsNull() ? null : Request.Form[key];
                        fieldvalues.Add(field.FieldName, fieldValue);
                        model.FieldValues.Add(key, fieldValue);
                    }
                }
                // A key "remove_Field12" marks column 12's file for clearing.
                // NameValueCollection.Add appends, so "remove" joins any value already posted
                // under that FieldName rather than replacing it.
                foreach (var key in Request.Form.AllKeys.Where(k => k.StartsWith("remove")))
                {
                    var field = listColumns.First(d => d.Id == int.Parse(key.Replace("remove_Field", "")));
                    fieldvalues.Add(field.FieldName, "remove");

                }
                // One of the two branches below always assigns updResult, because this block runs
                // only for "Kaydet" or "Onayla".
                UpdateResult updResult = null;
                if (btnAction == "Kaydet")
                {
                    updResult = ServiceHelper<IListManagerService>.Use((s) => { return s.UpdateListItem(id, contentId, siteLanguageId, fieldvalues, CurrentUser, Request.Files); });
                }
                else if (btnAction == "Onayla")
                {
                     updResult = ServiceHelper<IListManagerService>.Use((s) => { return s.ApproveListItem(list, contentId, siteLanguageId, fieldvalues, CurrentUser, Request.Files); });

                    // Fieldları hatadan dönüyor
                    foreach (string key in fieldvalues)
                    {
                        var fieldValue = fieldvalues[key];
                        var column = listColumns.FirstOrDefault(i => i.FieldName == key);
                        if (column != null)
                            model.FieldValues["Field" + column.Id] = fieldValue;
                    }
                }

                // Task status and permissions matter only for the redisplay path; a clean save
                // discards this model for a fresh one.
                model.ListItemTaskStatus = ServiceHelper<ITaskManagerService>.Use((s) => { return s.GetListItemTaskStatusByListIdContentIdUserId(id, contentId, UserId); });
                model.ListPermission = new ListPermissionModel { AllowRead = false, AllowChange = false, AllowDelete = false };
                var permissions = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListPermissionByListId(id); });

                // Rights start false and only turn on. One matching role granting AllowChange is
                // enough, whatever the other roles say.
                foreach (var permission in permissions)
                    if (Roles.Select((r) => { return r.RoleId; }).Contains(permission.RoleId))
                    {
                        if (!model.ListPermission.AllowRead && permission.AllowRead)
                            model.ListPermission.AllowRead = permission.AllowRead;
                        if (!model.ListPermission.AllowChange && permission.AllowChange)
                            model.ListPermission.AllowChange = permission.AllowChange;
                        if (!model.ListPermission.AllowDelete && permission.AllowDelete)
                            model.ListPermission.AllowDelete = permission.AllowDelete;
                    }

                // Success with any alert still falls through to redisplay, so Alerts must be
                // non-null here.
                if (updResult.ResultType == ResultType.Success && !updResult.Alerts.Any())
                {
                    return View("Edit", GetListItemEditViewModel(id, contentId, siteLanguageId, "1"));
                }

                // Güncelleme işleminden sonra verileri tekrar çek
                var newFieldValues = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListItemByListIdContentIdSitelanguageId(id, contentId, siteLanguageId); });
                // file tipli alanlar için modeli ayarlama
                foreach (var column in listColumns.Where(l => l.Type == (int)ListFieldType.File))
                {
                    // Dosya alanındaki dosyayı silme
                    if (fieldvalues[column.FieldName] == "remove")
                        model.FieldValues["Field" + column.Id] = null;
                    else
                        model.FieldValues["Field" + column.Id] = newFieldValues[column.FieldName];
                }
                NotificationAlert(updResult.Alerts);

            }
            // Reached after a failed save or approve, and for any unrecognised btnAction, which
            // renders the model with Success "1" and no field values.
            return View(model);
        }
        /// <summary>
        /// Rebuilds the edit model from stored data. Only the successful save or approve path above
        /// calls it; success defaults to "0".
        /// </summary>
        private ListItemEditViewModel GetListItemEditViewModel(int id, Guid contentId, Guid siteLanguageId, string success = "0")
        {
            var list = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListById(id); });
            var listColumns = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListColumnsByListId(id).ToList().Where(x => !x.IsHidden).ToList(); });
            var listRelations = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListRelationByListId(id); });
            // Assumes the list exists, since a null list throws here.
            ViewBag.ListName = list.Title;
            var model = new ListItemEditViewModel
            {
                ListId = id,
                ContentId = contentId,
                SiteLanguageId = siteLanguageId,
                ListColumns = listColumns,
                ForeignKeys = listRelations,
                Success = success,
                ListItemTaskStatus = ServiceHelper<ITaskManagerService>.Use((s) => { return s.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, UserId); })
            };
            // DetailPage is the first Page whose ListId matches and whose IsParametrized is true,
            // or null when none does.
            model.DetailPage = TalnovioObject.Query("Page").Where("ListId", list.Id).Where("IsParametrized", true).FirstOrDefault<PageViewModel>();
            // Lock and workflow states add model-level errors but still return a full model.
            if (model.ListItemTaskStatus == ListItemTaskStatus.LockedByOtherUser)
                ModelState.AddModelError("",LocalizeExtension.Localize("Bu içerikte devam eden bir çalışma var").ToHtmlString());
            if (model.ListItemTaskStatus == ListItemTaskStatus.NotInWorkflow)
                ModelState.AddModelError("", LocalizeExtension.Localize("İş akışına dahil olmadığınız için işlem yapmanız mümkün olmayacak").ToHtmlString());
            var fieldValues = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListItemByListIdContentIdSitelanguageId(id, contentId, siteLanguageId); });
            // The stored item's "Id" entry holds the version id; int.Parse throws if it is missing
            // or non-numeric.
            model.ListItemVersionId = int.Parse(fieldValues["Id"]);
            // Each enumerated entry is a key. Only keys matching a visible column's FieldName are
            // copied, as "Field"+Id, so other stored entries stay out of FieldValues.
            foreach (var fieldValue in fieldValues)
            {
                var column = listColumns.FirstOrDefault(c => c.FieldName == fieldValue.ToString());
                if (column != null)
                {
                    model.FieldValues.Add("Field" + column.Id, fieldValues[fieldValue.ToString()]);
                }
            }

            var p = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListPermissionByListId(id); });
            model.ListPermission = new ListPermissionModel { AllowRead = false, AllowChange = false, AllowDelete = false };
            // Same OR-ing of role permissions as the post action: a right is granted if any of the
            // user's roles grants it.
            foreach (var lp in p.Where(lp => Roles.Select((r) => { return r.RoleId; }).Contains(lp.RoleId)))
            {
                if (!model.ListPermission.AllowRead && lp.AllowRead)
                    model.ListPermission.AllowRead = true;
                if (!model.ListPermission.AllowChange && lp.AllowChange)
                    model.ListPermission.AllowChange = true;
                if (!model.ListPermission.AllowDelete && lp.AllowDelete)
                    model.ListPermission.AllowDelete = true;
            }
            return model;
        }
        public ActionResult DownloadFile(int id, int listItemVersionId, int listItemColumnId)
        {
            ViewBag.ListId = id;
            var data = ServiceHelper<IListManagerService>.Use((s) => { return s.GetListItemFile(id, listItemVersionId, listItemColumnId); });
            // The MIME type is inferred from the file's bytes rather than from a stored name or
            // extension.
            var mimeType = FileHelper.FindMimeFromByteArray(data);
            return File(data, mimeType);
        }


    }
    }

/*
 * Builds the model for the form that creates a list item. With no content id, the list's column
 * defaults fill the fields; with one, the latest stored version for that content supplies the
 * values instead. The site language and content id reach the view through ViewBag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Jalnorel.UI.Framework.Authorization;

using JALNORELServiceLibrary;

using JALNOREL.talnovio;
using JALNOREL.talnovio.Controllers;
using JALNOREL.Common.Models.ViewModels;
using System.Net.Http;
using Newtonsoft.Json;
using JALNOREL.Common;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        [HttpGet]
        public ActionResult New(int id, Guid? contentId, Guid siteLanguageId)
        {
            // store SiteLanguageId to ViewBag.SiteLanguageId
            this.ViewBag.SiteLanguageId = siteLanguageId;
            this.ViewBag.ContentId = contentId;

            var returnModel = PopulateListItemInsertViewModel(id, true);

            // ViewBag.ContentId holds the nullable contentId set above, so null means a fresh item
            // that gets default values.
            if (this.ViewBag.ContentId == null)
            {
                foreach (var column in returnModel.ListColumns)
                    returnModel.FieldValues.Add("Field" + column.Id, column.DefaultValue);
                return this.View(returnModel);
            }

            dynamic lastListItemVersion = ServiceHelper<IListManagerService>.Use<object>(s => s.GetLastListItemVersionByListIdContentId(id, this.ViewBag.ContentId));
            // When no earlier version exists, the model is returned without any default values
            // added.
            if (lastListItemVersion.Rows.Count <= 0) return this.View(returnModel);

            // The first row is treated as the latest version; int.Parse throws if its Id value is
            // not an integer string.
            returnModel.ListItemVersionId = int.Parse(lastListItemVersion.Rows[0]["Id"].ToString());
            var list = ServiceHelper<IListManagerService>.Use<ListViewModel>(s => s.GetListById(id));
            var columns = ServiceHelper<IListManagerService>.Use<List<ListColumnViewModel>>(s => s.GetListColumnsByListId(id));
            var relations = ServiceHelper<IListManagerService>.Use<List<ListRelationViewModel>>(s => s.GetListRelationByListId(list.Id));
            
            // Multi-language and hidden columns are dropped, so they get no prefilled value.
            columns = columns.Where(l => !l.IsMultiLanguage && !l.IsHidden).ToList();

            foreach (ListColumnViewModel column in columns)
            {
                // Columns with a list relation use a different key: column 7 becomes "Filter-7"
                // here, otherwise "Field7".
                if (relations.Any(f => f.ListColumnId == column.Id))
                {
                    returnModel.FieldValues.Add("Filter-" + column.Id, lastListItemVersion.Rows[0][column.FieldName].ToString());
                }
                else
                {
                    returnModel.FieldValues.Add("Field" + column.Id,
                                                lastListItemVersion.Rows[0][column.FieldName].ToString());
                }
            }
            return this.View(returnModel);
        }
    }
}

/*
 * Serves the list item screens. Index gathers a list's permission, filter columns and grid
 * columns, and two child actions render dropdowns of a related list's titles for foreign-key
 * columns. Read answers the grid with JSON: it flattens the Kendo filter tree into a
 * member-to-value dictionary through AddFilters, then builds a TalnovioObject query over the
 * list's History table with columns, sort, filters and paging, and converts the first result
 * table. GetData and GetDataCount build filters the same way but ask IListManagerService for rows
 * and counts directly. List lookups go through ServiceHelper<IListManagerService>.Use, keyed by
 * the list id.
 */
namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    using Kendo.Mvc;
    using Kendo.Mvc.Extensions;
    using Kendo.Mvc.UI;
    using JALNOREL.Common;
    using JALNOREL.Common.Extension;
    using JALNOREL.Common.Models.ViewModels;
    using JALNOREL.Common.Result;
    using JALNOREL.talnovio.Controllers;
    using JALNORELServiceLibrary;
    using Mcms.Sdk;
    using Jalnorel.UI.Framework.Authorization;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web.Mvc;

    /// <summary>
    /// List item controller
    /// </summary>
    [Secure]
    public partial class ListItemController : BaseController
    {
        #region Filter foreign key

        /// <summary>
        /// Filters the foreign key.
        /// </summary>
        /// <param name="listItemFilterColumn">The list item filter column.</param>
        /// <param name="displayAsterisk">if set to <c>true</c> [display asterisk].</param>
        /// <returns>ActionResult</returns>
        [ChildActionOnly]
        public ActionResult FilterForeignKey(ListItemFilterColumn listItemFilterColumn, bool displayAsterisk = true)
        {
            // Passed to the partial view through ViewBag, and true when the calling view omits it.
            ViewBag.DisplayAsterisk = displayAsterisk;
            var defaultLanguage = SettingContext.Current.DefaultLanguage;
            var viewModel = new ListItemFilterColumnForeignKeyValuesViewModel(listItemFilterColumn);
            // Options come from the related list named by the column's foreign key, in the default
            // language, and are sorted by Title so the dropdown reads alphabetically.
            var foreignKeyValues = ServiceHelper<IListManagerService>.Use(s => s.GetForeignKeyValuesByListName(listItemFilterColumn.ForeignKey.RelatedListTableName, defaultLanguage).OrderBy(a => a.Title));
            foreach (var item in foreignKeyValues)
            {
                // Each option's value is the related item's Id as text, and the item matching
                // SelectedValue is preselected; for example, SelectedValue 7 selects the item with
                // Id 7.
                viewModel.PrimaryKeyValues.Add(new SelectListItem { Text = item.Title, Value = item.Id.ToString(), Selected = item.Id == listItemFilterColumn.SelectedValue });
            }
            return PartialView(viewModel);
        }

        #endregion

        #region Foreign key

        /// <summary>
        /// List item foreign key
        /// </summary>
        /// <param name="listItemFilterColumn">Parameter list item filter colum</param>
        /// <param name="displayAsterisk">display Asterisk</param>
        /// <returns>Foreign key result</returns>
        [ChildActionOnly]
        public ActionResult ForeignKey(ListItemFilterColumn listItemFilterColumn, bool displayAsterisk = true)
        {
            // Same steps as FilterForeignKey, but PartialView picks its view by action name, so a
            // different partial renders this model.
            ViewBag.DisplayAsterisk = displayAsterisk;
            var defaultLanguage = JALNOREL.Common.SettingContext.Current.DefaultLanguage;
            var viewModel = new ListItemFilterColumnForeignKeyValuesViewModel(listItemFilterColumn);
            var foreignKeyValues = ServiceHelper<IListManagerService>.Use(s => s.GetForeignKeyValuesByListName(listItemFilterColumn.ForeignKey.RelatedListTableName, defaultLanguage).OrderBy(a => a.Title));
            foreach (var item in foreignKeyValues)
            {
                viewModel.PrimaryKeyValues.Add(new SelectListItem { Text = item.Title, Value = item.Id.ToString(), Selected = item.Id == listItemFilterColumn.SelectedValue });
            }

            return PartialView(viewModel);
        }

        #endregion

        #region Grid

        /// <summary>
        /// Index list item
        /// </summary>
        /// <param name="request">DataSourceRequest</param>
        /// <param name="id">List Id</param>
        /// <returns>action result</returns>
        public ActionResult Index([DataSourceRequest]DataSourceRequest request, int id)
        {
            // Reset first, so the view gets null when no default language is set or no site
            // language matches its slug.
            ViewBag.DefaultSiteLanguageId = null;
            var defaultLanguage = SettingContext.Current.DefaultLanguage;
            if (defaultLanguage != null)
            {
                // The default language setting is a slug, and the view receives the matching site
                // language's ContentId.
                var language = ServiceHelper<ISiteManagerService>.Use(s => s.GetSiteLanguagesBySlug(defaultLanguage));
                if (language != null)
                {
                    ViewBag.DefaultSiteLanguageId = language.ContentId;
                }
            }

            // Relations and columns are fetched once and shared by GetFilterColumns and
            // GetListColumns.
            var listRelation = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(id));
            var listColumn = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));

            var model = new ListItemViewModel();
            model.ListPermission = GetPermission(id);
            model.ListItemFilterColumns = GetFilterColumns(listRelation, listColumn);
            model.ColumnInfos = GetListColumns(listRelation, listColumn);
            ViewBag.ListId = id;
            // Index exposes the list's TableName as ListName, while the data methods set
            // ViewBag.ListName to its Title.
            ViewBag.ListName = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id)).TableName;

            return View(model);
        }

        /// <summary>
        /// Recurses into composite descriptors and adds each leaf's Member and Value, dropping
        /// operators and the And/Or logic. Dictionary.Add throws ArgumentException on a repeated
        /// key, so two leaves on one member, such as a &gt;= and &lt;= range, fail here.
        /// </summary>
        private void AddFilters(IEnumerable<IFilterDescriptor> filterDescriptors, ref Dictionary<string, object> filters)
        {
            // A null tree means no filters were sent, and the dictionary stays empty.
            if (filterDescriptors == null)
            {
                return;
            }

            foreach (var filterDescriptor in filterDescriptors)
            {
                var descriptor = filterDescriptor as CompositeFilterDescriptor;
                if (descriptor != null)
                {
                    this.AddFilters(descriptor.FilterDescriptors, ref filters);
                }
                else
                {
                    var memberDescriptor = filterDescriptor as FilterDescriptor;
                    // Leaves without a Member are skipped.
                    if (memberDescriptor != null && memberDescriptor.Member != null)
                    {
                        filters.Add(memberDescriptor.Member, memberDescriptor.Value);
                    }
                }
            }
        }

        /// <summary>
        /// read History list item
        /// </summary>
        /// <param name="request">KendoRequest</param>
        /// <param name="id">List Id</param>
        /// <param name="isLive">if set to <c>1</c> [is live].</param>
        /// <returns>json result</returns>
        public ActionResult Read([DataSourceRequest]DataSourceRequest request, int id, int isLive)
        {
            // Starts empty, so a failed query returns an empty grid result.
            DataSourceResult data = new DataSourceResult();
            MDataSourceResult dsr = GetDataWithTalnovioObject(request, id, isLive);
            if (dsr.ResultCode == ResultCode.Success)
            {
                var table = dsr.Results.First();
                // The query has already filtered, sorted and paged the rows, so an empty
                // DataSourceRequest converts them without paging them a second time.
                data = table.ToDataSourceResult(new DataSourceRequest());
                int totalRow = 0;
                // The total comes from the query's out parameters and is read only when the page
                // has rows; an empty page reports Total 0.
                if (table.Rows.Count > 0)
                {
                    totalRow = dsr.OutParameters.TotalRow();
                }

                data.Total = totalRow;
            }

            // Json without JsonRequestBehavior.AllowGet only answers POST requests, so the grid
            // must post to Read.
            return this.Json(data);
        }

        /// <summary>
        /// Get data count
        /// </summary>
        /// <param name="request">DataSourceRequest</param>
        /// <param name="listId">List Id</param>
        /// <param name="isLive">if set to <c>1</c> [is live].</param>
        /// <returns>Total rows</returns>
        private int GetDataCount(DataSourceRequest request, int listId, int isLive)
        {
            var filters = new Dictionary<string, object>();
            try
            {
                this.AddFilters(request.Filters, ref filters);
            }
            catch (Exception)
            {
                throw;
            }

            var defaultLanguage = SettingContext.Current.DefaultLanguage;
            var count = ServiceHelper<IListManagerService>.Use(s => s.GetListItemCountByListId(listId, filters, isLive, defaultLanguage));
            // A null count from the service becomes 0.
            return count.HasValue ? count.Value : 0;
        }

        /// <summary>
        /// Get data
        /// </summary>
        /// <param name="request">DataSourceRequets</param>
        /// <param name="id">List Id</param>
        /// <param name="isLive">if set to <c>1</c> [is live].</param>
        /// <returns>Data</returns>
        private DataTable GetData(DataSourceRequest request, int id, int isLive)
        {
            var filters = new Dictionary<string, object>();
            try
            {
                this.AddFilters(request.Filters, ref filters);
            }
            catch (Exception)
            {
                throw;
            }

            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));
            ViewBag.ListName = list.Title;
            var listRelation = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(id));
            var listColumn = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));

            var sortBuilder = new StringBuilder();
            if (request.Sorts != null)
            {
                foreach (var descriptor in request.Sorts)
                {
                    if (sortBuilder.Length > 0)
                        sortBuilder.Append(", ");
                    // Members are parsed as prefix_columnId: the segment after the first
                    // underscore is the column id, so "col_12" gives 12. A member without an
                    // underscore or with a non-numeric segment throws.
                    int columnId = int.Parse(descriptor.Member.Split(new char[] { '_' })[1]);
                    // Relation columns sort by the member name itself, and only when it is purely
                    // word characters. Other columns sort by their stored FieldName.
                    if (listRelation.Any(f => f.ListColumnId == columnId))
                    {
                        if (Regex.IsMatch(descriptor.Member, @"^\w+$"))
                        {
                            sortBuilder.Append(descriptor.Member + (descriptor.SortDirection == ListSortDirection.Ascending ? " ASC" : " DESC"));
                        }
                    }
                    else
                    {
                        // First throws InvalidOperationException when no column has this id.
                        var columnNames = listColumn.First(l => l.Id == columnId);
                        sortBuilder.Append(columnNames.FieldName + (descriptor.SortDirection == ListSortDirection.Ascending ? " ASC" : " DESC"));
                    }
                }
            }

            var defaultSiteLanguageId = SettingContext.Current.DefaultSiteLanguageId;
            // Row bounds come from the 1-based Page; PageSize 20 and Page 3 give 40 and 60.
            var dt = ServiceHelper<IListManagerService>.Use(s => s.GetListItemsByListIdFieldNames(list.Id, filters, sortBuilder.ToString(), (request.PageSize * (request.Page - 1)), (request.PageSize * request.Page), isLive, defaultSiteLanguageId));
            return dt;
        }

        /// <summary>
        /// Builds and runs the query behind Read. Columns, sort, filters and paging are applied in
        /// that order to the list's History table.
        /// </summary>
        private MDataSourceResult GetDataWithTalnovioObject(DataSourceRequest request, int id, int isLive)
        {
            var filters = new Dictionary<string, object>();
            try
            {
                this.AddFilters(request.Filters, ref filters);
            }
            catch
            {
                throw;
            }
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(id));
            ViewBag.ListName = list.Title;
            var listRelation = ServiceHelper<IListManagerService>.Use(s => s.GetListRelationByListId(id));
            var listColumn = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(id));

            // Only this local list object changes; the query targets the table name with History
            // appended.
            list.TableName = list.TableName + "History";
            var query = TalnovioObject.Query(list.TableName);
            // The limit is raised to int.MaxValue, so the Paging call below is what bounds the
            // rows.
            query = query.Limit(int.MaxValue);
            // Each helper's return value replaces query, so every step must reassign it or its
            // changes are lost.
            query = QuerySetColumn(listColumn, listRelation, query, list, isLive);
            query = QuerySetSort(request, listRelation, query, listColumn, list);
            query = QuerySetFilters(query, list, listColumn, filters);

            // Uses the grid's PageSize and 1-based Page.
            query = query.Paging(request.PageSize, request.Page);

            query = query.History(false);

            // Runs the query. Read then uses the result's ResultCode, first table and TotalRow out
            // parameter.
            var result = query.ToResult();


            return result;
        }

        #endregion
    }
}

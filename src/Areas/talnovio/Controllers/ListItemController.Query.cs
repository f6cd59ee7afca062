/*
 * Builds the data query behind a list's item grid, then adds sorting, filtering and permission
 * lookups for that list. QuerySetColumn joins the list table to its Content, Task and
 * assigned-user rows and selects each grid column under an alias `Field_<id>` taken from
 * GetListColumns. QuerySetSort reads the column id back out of those `Field_<id>` sort member
 * names. QuerySetFilters reads ids from filter keys `FilterMin<id>`, `FilterMax<id>` and
 * `Filter<id>`, and GetFilterValueWithColumnType formats each value by column type. Every Query
 * helper returns the extended query, so callers must keep the returned value and chain it into the
 * next helper.
 */
using Kendo.Mvc.UI;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Controllers;
using Mcms.Sdk;
using JALNORELServiceLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using JoinType = JALNOREL.Common.Models.ViewModels.JoinType;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    public partial class ListItemController : BaseController
    {
        /// <summary>
        /// The isLive argument selects which rows are kept: 1 keeps live content, 0 keeps content
        /// that is neither live nor deleted, and 2 keeps deleted content. Any other value adds no
        /// state condition.
        /// </summary>
        private static Query QuerySetColumn(List<ListColumnViewModel> listColumns, List<ListRelationViewModel> foreignKeys, Query query, ListViewModel list, int isLive)
        {
            #region ColumnIdList // liste column idleri

            // The aliases come from here, so each selected grid column is named `Field_<id>`
            // rather than by its database field name.
            var columnIdList = GetListColumns(foreignKeys, listColumns);

            #endregion

            #region Query Builder 

            // This is an inner join, so list rows with no Content row whose LiveBundleGuid matches
            // their BundleGuid are dropped from the result.
            query = query.Join("Content", JoinType.Inner, "Content.LiveBundleGuid = " + list.TableName + ".BundleGuid");
            query = query.Join("Task", JoinType.LeftOuter, "Content.LiveBundleGuid = Task.BundleGuid ");
            // User is joined under the alias TaskUser. Because this join and the Task join are
            // left outer, rows with no task or no assignee are kept, and UserTitle is null for
            // them.
            query = query.Join("User", JoinType.LeftOuter, "Task.AssignedTo = TaskUser.ContentId", "TaskUser");

            query = query.Column(list.TableName + ".ContentId", "ContentId");
            query = query.Column(list.TableName + ".SiteLanguageId", "SiteLanguageId");
            query = query.Column("Content.IsDeleted", "IsDeleted");
            query = query.Column("Content.IsLive", "IsLive");
            query = query.Column("Content.TaskId", "ContentTaskId");

            query = query.Column("Task.TaskType");

            query = query.Column("TaskUser.Title", "UserTitle");

            // This uses the same IsGrid filter and SortOrder as GetListColumns, so every column
            // reached here has a matching entry, and the First call below cannot fail.
            foreach (var listColumn in listColumns.Where(d => d.IsGrid).ToList().OrderBy(d => d.SortOrder))
            {
                var column = columnIdList.First(i => i.ColumnId == listColumn.Id);

                var foreignKey = foreignKeys.FirstOrDefault(f => f.ListColumnId == listColumn.Id);

                if (foreignKey != null)
                {
                    // Lookup columns join the related list on both its ContentId and its language.
                    // For example, related table Cities, list table Offices and field CityId give
                    // "Cities.ContentId=Offices.CityId AND
                    // Cities.SiteLanguageId=Offices.SiteLanguageId".
                    var sb = new StringBuilder();
                    sb.Append(foreignKey.RelatedListTableName);
                    sb.Append(".ContentId=");
                    sb.Append(list.TableName);
                    sb.Append(".");
                    sb.Append(listColumn.FieldName);
                    sb.Append(" AND ");
                    sb.Append(foreignKey.RelatedListTableName);
                    sb.Append(".SiteLanguageId=");
                    sb.Append(list.TableName);
                    sb.Append(".SiteLanguageId");

                    query = query.Join(foreignKey.RelatedListTableName, JoinType.LeftOuter, sb.ToString());
                    // A lookup column shows the related row's Title instead of the stored key
                    // value, and it keeps the same `Field_<id>` alias as plain columns.
                    query = query.Column(foreignKey.RelatedListTableName + ".[Title]", column.FieldName);
                }
                else
                {
                    query = query.Column(list.TableName + "." + listColumn.FieldName, column.FieldName);
                }
            }

            if (isLive == 1)
                query = query.Where("Content.IsLive", 1);

            if (isLive == 0)
            {
                query = query.Where("Content.IsLive", 0);
                query = query.Where("Content.IsDeleted", 0);
            }

            if (isLive == 2)
                query = query.Where("Content.IsDeleted", 1);

            #endregion

            return query;
        }

        /// <summary>
        /// Each entry in request.Sorts is added in request order. A lookup column sorts on the
        /// related table's Title, which matches what the grid displays for it.
        /// </summary>
        private static Query QuerySetSort(DataSourceRequest request, List<ListRelationViewModel> foreignKeys, Query query,
            List<ListColumnViewModel> listColumns, ListViewModel list)
        {
            var sortSet = false;
            if (request.Sorts != null)
            {
                foreach (var sort in request.Sorts)
                {
                    // Sort members are expected as `Field_<id>`, so "Field_12" gives 12. A member
                    // with no underscore throws IndexOutOfRangeException, and a non-numeric id
                    // throws FormatException.
                    var columnId = int.Parse(sort.Member.Split('_')[1]);

                    var foreignKey = foreignKeys.FirstOrDefault(f => f.ListColumnId == columnId);

                    if (foreignKey != null)
                    {
                        if (sort.SortDirection == Kendo.Mvc.ListSortDirection.Ascending)
                        {
                            sortSet = true;
                            query = query.SortAsc(foreignKey.RelatedListTableName + ".Title");
                        }
                        else
                        {
                            sortSet = true;
                            query = query.SortDesc(foreignKey.RelatedListTableName + ".Title");
                        }
                    }
                    else
                    {
                        // A column id that is neither a lookup nor in listColumns makes First
                        // throw.
                        var column = listColumns.First(l => l.Id == columnId);

                        if (sort.SortDirection == Kendo.Mvc.ListSortDirection.Ascending)
                        {
                            sortSet = true;
                            query = query.SortAsc(list.TableName + "." + column.FieldName);
                        }
                        else
                        {
                            sortSet = true;
                            query = query.SortDesc(list.TableName + "." + column.FieldName);
                        }
                    }
                }
            }

            // When no sort was requested, rows are ordered by the list table's Id, newest first.
            if (!sortSet)
            {
                query = query.SortDesc(list.TableName + ".Id");
            }
            return query;
        }

        /// <summary>
        /// Min keys add a `&gt;=` condition and Max keys add a `&lt;=` condition. Any other key
        /// containing "Filter" is matched according to the column type. Ids with no matching column
        /// are ignored.
        /// </summary>
        private Query QuerySetFilters(Query query, ListViewModel list, List<ListColumnViewModel> listColumns, Dictionary<string, object> filters)
        {
            foreach (var filter in filters.Where(f => f.Key.Contains("Min")))
            {
                if (!ReferenceEquals(filter.Value, ""))
                {
                    // For example, the key "FilterMin12" gives column id 12.
                    var columnId = int.Parse(filter.Key.Replace("FilterMin", ""));
                    var column = listColumns.FirstOrDefault(c => c.Id == columnId);

                    if (column != null)
                    {
                        var columnName = list.TableName + "." + column.FieldName;
                        var value = GetFilterValueWithColumnType(column, filter);
                        query = query.WhereGreaterOrEqual(columnName, value);
                    }
                }
            }
            // A key is picked by substring, so a key containing "Max" is handled only here and
            // never by the final loop.
            foreach (var filter in filters.Where(f => f.Key.Contains("Max")))
            {
                if (filter.Value.ToString() != "")
                {
                    var columnId = int.Parse(filter.Key.Replace("FilterMax", ""));
                    var column = listColumns.FirstOrDefault(c => c.Id == columnId);

                    if (column != null)
                    {
                        var columnName = list.TableName + "." + column.FieldName;
                        var value = GetFilterValueWithColumnType(column, filter);

                        query = query.WhereLowerOrEqualTo(columnName, value);
                    }
                }
            }
            // Keys without "Filter" are skipped by the check below, so other entries in the
            // dictionary add no condition.
            foreach (var filter in filters.Where(f => !f.Key.Contains("Min") && !f.Key.Contains("Max")))
            {
                if (filter.Value.ToString() != "" && filter.Key.Contains("Filter"))
                {
                    // For example, "Filter7" gives column id 7. The key must hold only digits
                    // after "Filter", otherwise int.Parse throws.
                    var columnId = int.Parse(filter.Key.Replace("Filter", ""));
                    var column = listColumns.FirstOrDefault(c => c.Id == columnId);

                    if (column != null)
                    {
                        var columnName = list.TableName + "." + column.FieldName;
                        var value = GetFilterValueWithColumnType(column, filter);

                        switch (column.Type)
                        {
                            // Type 21 requires an exact match instead of a substring match.
                            case 21:
                                query = query.Where(columnName, value);
                                break;
                            // For a File column, "1" keeps rows that have a value, "0" keeps rows
                            // where it is null, and any other value adds no condition.
                            case (int)ListFieldType.File:
                                if (value.ToString()== "1")
                                    query=query.WhereNotEqualTo(columnName,null);
                                else if(value.ToString()=="0")                                
                                    query = query.WhereEqualTo(columnName, null);
                                break;
                            default:
                                // Other types use a substring search: a value of "ab" becomes the
                                // pattern "%ab%".
                                query = query.WhereLike(columnName, "%" + value + "%");
                                break;
                        }
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Converts a filter value into the text form used for comparison, choosing the form by
        /// column type. The casts throw InvalidCastException unless the boxed value is a DateTime
        /// for types 9, 22 and 23, or a double for type 19. Other types pass the value through
        /// unchanged.
        /// </summary>
        private object GetFilterValueWithColumnType(ListColumnViewModel listColumn, KeyValuePair<string, object> filter)
        {
            object value = null;

            if (ReferenceEquals(filter.Value, ""))
            {
                return value;
            }

            if (listColumn == null)
                return null;

            switch (listColumn.Type)
            {
                case 9:
                    value = ((DateTime)filter.Value).ToString("yyyyMMdd");
                    break;
                case 19:
                    // Type 19 is formatted with the column's decimal digit count using invariant
                    // culture, so 3.14159 with 2 digits gives "3.14" in every locale.
                    value = ((double)filter.Value).ToString("F" + listColumn.DecimalDigitCount, CultureInfo.InvariantCulture);
                    break;
                case 22:
                    value = ((DateTime)filter.Value).ToString("yyyyMMdd HH:mm:ss");
                    break;
                case 23:
                    value = ((DateTime)filter.Value).ToString("HH:mm");
                    break;
                default:
                    value = filter.Value;
                    break;
            }

            return value;
        }

        /// <summary>
        /// Describes the grid's output columns, in the same order that QuerySetColumn selects them.
        /// </summary>
        private static List<ColumnInfo> GetListColumns(List<ListRelationViewModel> foreignKeys, List<ListColumnViewModel> listColumns)
        {
            var columnIdList = new List<ColumnInfo>();

            // First throws if the list has no ContentId column. The entry built from it leaves
            // ColumnId at its default value.
            var contentIdColumn = listColumns.First(l => l.FieldName == "ContentId");
            columnIdList.Add(new ColumnInfo() { FieldName = "ContentId", ColumnTitle = "ContentId", ColumnType = contentIdColumn.Type, ColumnDataType = typeof(Guid) });

            // The remaining entries are the IsGrid columns in SortOrder, each named `Field_<id>`
            // to match the aliases used in the query.
            foreach (var listColumn in listColumns.Where(d => d.IsGrid).ToList().OrderBy(d => d.SortOrder))
            {
                var foreignKey = foreignKeys.FirstOrDefault(f => f.ListColumnId == listColumn.Id);
                if (foreignKey != null)
                {
                    columnIdList.Add(new ColumnInfo
                    {
                        FieldName = "Field_" + listColumn.Id,
                        ColumnTitle = listColumn.Title,
                        ColumnType = listColumn.Type,
                        ColumnId = listColumn.Id,
                        IsStoredInDb = listColumn.IsStoredInDb,
                        ColumnDataType = listColumn.ColumnDataType
                    });
                }
                else
                {
                    columnIdList.Add(new ColumnInfo
                    {
                        FieldName = "Field_" + listColumn.Id,
                        ColumnTitle = listColumn.Title,
                        ColumnType = listColumn.Type,
                        ColumnId = listColumn.Id,
                        IsStoredInDb = listColumn.IsStoredInDb,
                        ColumnDataType = listColumn.ColumnDataType
                    });
                }
            }
            return columnIdList;
        }

        /// <summary>
        /// Lists the IsFilter columns in SortOrder. Lookup is true when a relation points at the
        /// column, so a filter UI can tell lookup fields apart from plain ones.
        /// </summary>
        private static List<ListItemFilterColumn> GetFilterColumns(List<ListRelationViewModel> foreignKeys, List<ListColumnViewModel> listColumns)
        {
            var queryList = new List<ListItemFilterColumn>();
            var columns = listColumns.Where(d => d.IsFilter).ToList().OrderBy(d => d.SortOrder).Select(listColumn => new ListItemFilterColumn
            {
                FieldName = "Field_" + listColumn.Id,
                ColumnId = listColumn.Id,
                ColumnTitle = listColumn.Title,
                Type = listColumn.Type,
                Lookup = foreignKeys.FirstOrDefault(f => f.ListColumnId == listColumn.Id) != null
            });
            foreach (var c in columns)
            {
                queryList.Add(c);
            }
            return queryList;
        }

        /// <summary>
        /// Merges permissions across every permission row for the list whose RoleId is among the
        /// current Roles. Each flag starts false and becomes true if any matching row grants it.
        /// For example, one role allowing read and another allowing change gives read and change
        /// but not delete. With no matching role, all three flags stay false.
        /// </summary>
        private ListPermissionModel GetPermission(int id)
        {
            var permissions = ServiceHelper<IListManagerService>.Use(s => s.GetListPermissionByListId(id));
            var mergedPermissions = new ListPermissionModel { AllowRead = false, AllowChange = false, AllowDelete = false };
            foreach (var p in permissions.Where(lp => Roles.Select(r => r.RoleId).Contains(lp.RoleId)))
            {
                if (!mergedPermissions.AllowRead && p.AllowRead) mergedPermissions.AllowRead = true;
                if (!mergedPermissions.AllowChange && p.AllowChange) mergedPermissions.AllowChange = true;
                if (!mergedPermissions.AllowDelete && p.AllowDelete) mergedPermissions.AllowDelete = true;
            }
            return mergedPermissions;
        }
    }
}

// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC, commercial, not served by any registry here).
// Only what the controllers call: the [DataSourceRequest] binder, which reads the request fields that Kendo's
// data source posts as the admin's grids send them (page, pageSize, sort "Member-asc", filter "Member~eq~'value'~and~…"),
// the filter and sort descriptors, DataSourceResult, ToDataSourceResult (filter, sort and page over a list
// or a DataTable), ModelState's ToDataSourceResult and TreeViewItem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Kendo.Mvc.UI;

namespace Kendo.Mvc
{
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }

    public interface IFilterDescriptor
    {
    }

    /// <summary>A filter on one member; the grids filter by equality.</summary>
    public class FilterDescriptor : IFilterDescriptor
    {
        public string Member { get; set; }
        public object Value { get; set; }

        internal static int Compare(object actual, object wanted)
        {
            if (actual == null || wanted == null) return actual == null && wanted == null ? 0 : actual == null ? -1 : 1;
            try
            {
                var target = actual.GetType();
                var converted = target.IsEnum ? Enum.Parse(target, wanted.ToString(), true)
                    : target == typeof(Guid) ? Guid.Parse(wanted.ToString())
                    : Convert.ChangeType(wanted, target, CultureInfo.InvariantCulture);
                var comparable = actual as IComparable;
                if (comparable != null) return comparable.CompareTo(converted);
            }
            catch (Exception)
            {
            }
            return string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), Convert.ToString(wanted, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        /// <summary>
        /// Never assigned in this stub, so it stays null; Kendo's CompositeFilterDescriptor starts
        /// with an empty collection. Apply also ignores composite descriptors entirely.
        /// </summary>
        public IList<IFilterDescriptor> FilterDescriptors { get; private set; }
    }

    public class SortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }
}

namespace Kendo.Mvc.UI
{
    public class DataSourceRequest
    {
        public DataSourceRequest()
        {
            Page = 1;
            Sorts = new List<SortDescriptor>();
            Filters = new List<IFilterDescriptor>();
        }

        public int Page { get; set; }
        public int PageSize { get; set; }
        public IList<SortDescriptor> Sorts { get; set; }
        public IList<IFilterDescriptor> Filters { get; set; }
    }

    public class DataSourceResult
    {
        public IEnumerable Data { get; set; }
        public int Total { get; set; }
        public object Errors { get; set; }
    }

    public class TreeViewItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool HasChildren { get; set; }
    }

    public class DataSourceRequestAttribute : CustomModelBinderAttribute
    {
        public override IModelBinder GetBinder()
        {
            return new DataSourceRequestModelBinder();
        }
    }

    public class DataSourceRequestModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            Func<string, string> field = key =>
            {
                var value = bindingContext.ValueProvider.GetValue(key);
                return value == null ? null : value.AttemptedValue;
            };
            var request = new DataSourceRequest();
            int number;
            if (int.TryParse(field("page"), out number) && number > 0) request.Page = number;
            if (int.TryParse(field("pageSize"), out number)) request.PageSize = number;
            foreach (var sort in (field("sort") ?? string.Empty).Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var dash = sort.LastIndexOf('-');
                request.Sorts.Add(new SortDescriptor
                {
                    Member = dash < 0 ? sort : sort.Substring(0, dash),
                    SortDirection = dash >= 0 && sort.Substring(dash + 1) == "desc" ? ListSortDirection.Descending : ListSortDirection.Ascending
                });
            }
            foreach (var descriptor in ParseFilter(field("filter") ?? string.Empty)) request.Filters.Add(descriptor);
            return request;
        }

        /// <summary>Parses Kendo's filter text: "a~eq~'x'~and~b~eq~2".</summary>
        private static IEnumerable<FilterDescriptor> ParseFilter(string text)
        {
            bool quoted = false;
            for (int i = 0, start = 0; i <= text.Length && text.Length > 0; i++)
            {
                if (i < text.Length && text[i] == '\'') quoted = !quoted;
                else if (i == text.Length || !quoted && string.CompareOrdinal(text, i, "~and~", 0, 5) == 0)
                {
                    var pieces = text.Substring(start, i - start).Split(new[] { '~' }, 3);
                    // The operator piece (pieces[1]) is ignored, so every filter acts as equality
                    // through Compare, unlike Kendo, which applies eq, neq, contains, gt and the
                    // other operators. Only "~and~" splits the text, so "~or~" and parenthesized
                    // groups, which Kendo parses into composite filters, stay inside a single
                    // piece here.
                    yield return new FilterDescriptor { Member = pieces[0], Value = pieces.Length > 2 ? ParseValue(pieces[2]) : null };
                    start = i + 5;
                    i += 4;
                }
            }
        }

        private static object ParseValue(string value)
        {
            double number;
            if (value.StartsWith("'") && value.EndsWith("'") && value.Length >= 2) return value.Substring(1, value.Length - 2).Replace("''", "'");
            if (value.StartsWith("datetime'")) return DateTime.Parse(value.Substring(9).TrimEnd('\''), CultureInfo.InvariantCulture);
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            return value;
        }
    }
}

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        public static DataSourceResult ToDataSourceResult(this IEnumerable enumerable, DataSourceRequest request)
        {
            var items = enumerable.Cast<object>().ToList();
            Func<object, string, object> member = (item, name) =>
            {
                var property = item.GetType().GetProperty(name);
                return property == null ? null : property.GetValue(item);
            };
            return Apply(items, request, member);
        }

        public static DataSourceResult ToDataSourceResult(this IEnumerable enumerable, DataSourceRequest request, ModelStateDictionary modelState)
        {
            var result = enumerable.ToDataSourceResult(request);
            if (!modelState.IsValid) result.Errors = ((DataSourceResult)modelState.ToDataSourceResult()).Errors;
            return result;
        }

        public static DataSourceResult ToDataSourceResult(this DataTable table, DataSourceRequest request)
        {
            var rows = table.Rows.Cast<DataRow>()
                .Select(r => (object)table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c]))
                .ToList();
            Func<object, string, object> member = (item, name) =>
            {
                object value;
                return ((Dictionary<string, object>)item).TryGetValue(name, out value) ? value : null;
            };
            return Apply(rows, request, member);
        }

        private static DataSourceResult Apply(List<object> items, DataSourceRequest request, Func<object, string, object> member)
        {
            IEnumerable<object> query = items.Where(item => request.Filters.OfType<FilterDescriptor>().All(f => FilterDescriptor.Compare(member(item, f.Member), f.Value) == 0));
            IOrderedEnumerable<object> sorted = null;
            foreach (var sort in request.Sorts)
            {
                var name = sort.Member;
                Comparison<object> comparison = (a, b) => FilterDescriptor.Compare(member(a, name), member(b, name));
                var comparer = Comparer<object>.Create(comparison);
                var descending = sort.SortDirection == ListSortDirection.Descending;
                sorted = sorted == null
                    ? (descending ? query.OrderByDescending(x => x, comparer) : query.OrderBy(x => x, comparer))
                    : (descending ? sorted.ThenByDescending(x => x, comparer) : sorted.ThenBy(x => x, comparer));
            }
            var filtered = (sorted ?? query).ToList();
            var page = request.PageSize > 0 ? filtered.Skip((Math.Max(request.Page, 1) - 1) * request.PageSize).Take(request.PageSize).ToList() : filtered;
            return new DataSourceResult { Data = page, Total = filtered.Count };
        }
    }

    public static class ModelStateExtensions
    {
        public static object ToDataSourceResult(this ModelStateDictionary modelState)
        {
            return new DataSourceResult
            {
                Errors = modelState.Where(m => m.Value.Errors.Count > 0)
                    .ToDictionary(m => m.Key, m => new { errors = m.Value.Errors.Select(e => e.ErrorMessage).ToArray() })
            };
        }
    }
}

/*
 * Saves, publishes and reads list items. Every save runs ReadValues, which checks posted values
 * against the list's column rules and collects alerts, then SaveVersion, which writes the edited
 * language under a fresh BundleGuid, copies the other languages of the current version to it and
 * repoints Content.LiveBundleGuid with IsLive reset to 0. Callers then open a workflow task,
 * advance one through TaskManagerService, or publish at once; Publish replaces the item's rows in
 * the list table with its current version and ends its open tasks. Reads of drafts and versions go
 * to the History table, and the grid joins it to Content.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using Mcms.Sdk;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// List items and their versions. Each save writes a version (a BundleGuid) into the list's History table, one row per
    /// site language; the item's Content row points at its current version. A published version is copied into the items table.
    /// </summary>
    public partial class ListManagerService
    {
        /// <summary>
        /// A posted date or time must match one of these exactly, read with the invariant culture.
        /// </summary>
        private static readonly string[] DateFormats = { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "HH:mm", "HH:mm:ss" };

        private static string History(ListViewModel list)
        {
            // A list with TableName "News" keeps its versions in "[NewsHistory]".
            return "[" + list.TableName + "History]";
        }

        /// <summary>The History table's columns that a copy of a version carries (all but Id and BundleGuid), bracketed.</summary>
        private static string StoredColumns(ListViewModel list)
        {
            return string.Join(", ", Database.Table("PRAGMA table_info(" + History(list) + ")").Rows.Cast<DataRow>().Select(r => r["name"].ToString())
                .Where(n => n != "Id" && n != "BundleGuid").Select(n => "[" + n + "]"));
        }

        /// <summary>Copies a version's rows, but the one of the site language, into a new version.</summary>
        private static void CopyOtherLanguages(ListViewModel list, string fromBundle, string toBundle, Guid siteLanguageId)
        {
            var columns = StoredColumns(list);
            // Every row of the old version in another language is copied under the new bundle; the
            // edited language's row is written separately by SaveVersion.
            Database.Execute("INSERT INTO " + History(list) + " (BundleGuid, " + columns + ") SELECT @p0, " + columns + " FROM " + History(list) + " WHERE BundleGuid = @p1 AND SiteLanguageId <> @p2",
                toBundle, fromBundle, siteLanguageId);
        }

        private static DataRow VersionRow(ListViewModel list, string bundleGuid, Guid siteLanguageId)
        {
            // The newest row of that bundle and language, or null when the version has none in
            // that language.
            var table = Database.Table("SELECT * FROM " + History(list) + " WHERE BundleGuid = @p0 AND SiteLanguageId = @p1 ORDER BY Id DESC LIMIT 1", bundleGuid, siteLanguageId);
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        private static NameValueCollection ToCollection(DataRow row)
        {
            var values = new NameValueCollection();
            if (row != null)
                foreach (DataColumn column in row.Table.Columns)
                    values.Add(column.ColumnName, row[column] is DBNull ? null : Convert.ToString(row[column], CultureInfo.InvariantCulture));
            return values;
        }

        /// <summary>Brings a posted value into the form the grid's filters compare with; null when it can't be read.</summary>
        private static bool TryNormalize(ListColumnViewModel column, string value, out string normalized)
        {
            // A blank or whitespace value becomes null and counts as valid; anything else is
            // trimmed. On failure the trimmed text stays in normalized.
            normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (normalized == null)
                return true;
            DateTime date;
            decimal number;
            switch (column.Type)
            {
                case 9:
                case 22:
                case 23:
                    if (!DateTime.TryParseExact(normalized, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        return false;
                    // Type 9 keeps the date only, type 22 date and time, type 23 the time only;
                    // "14:05:30" for type 23 becomes "14:05".
                    normalized = date.ToString(column.Type == 9 ? "yyyyMMdd" : column.Type == 22 ? "yyyyMMdd HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
                    return true;
                case 19:
                    // Commas become dots, so "1,5" with DecimalDigitCount 2 gives "1.50", while
                    // "1.234,5" becomes "1.234.5" and fails.
                    if (!decimal.TryParse(normalized.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                        return false;
                    normalized = number.ToString("F" + column.DecimalDigitCount, CultureInfo.InvariantCulture);
                    return true;
                case 3:
                    int integer;
                    // Type 3 is only checked: " 42 " is kept as "42", and "4.2" fails.
                    return int.TryParse(normalized, out integer);
                case 21:
                    // Only "true", "1" and "on" give "1", matched case-sensitively, so "True" and
                    // "false" both give "0"; this type never fails.
                    normalized = normalized == "true" || normalized == "1" || normalized == "on" ? "1" : "0";
                    return true;
                default:
                    // Other types keep the trimmed text as it is.
                    return true;
            }
        }

        /// <summary>The version's values of the editable columns, checked against the list's column rules.</summary>
        private Dictionary<string, object> ReadValues(ListViewModel list, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, HttpFileCollectionBase files, DataRow previous, List<Alert> alerts)
        {
            var row = new Dictionary<string, object>();
            // Id and ContentId are skipped here because SaveVersion sets ContentId itself.
            // Problems become alerts rather than exceptions, so every bad column is reported
            // together.
            foreach (var column in GetListColumnsByListId(list.Id).Where(c => c.FieldName != "Id" && c.FieldName != "ContentId"))
            {
                string value;
                // A column's upload field is named "Field" plus the column's Id.
                var file = files == null ? null : files["Field" + column.Id];
                // Posted values for hidden or read-only columns are ignored: they keep the
                // previous version's value, or on a first save take DefaultInsertValue, falling
                // back to DefaultValue, normalized when it can be read and kept as trimmed text
                // when it can't.
                if (column.IsHidden || column.IsReadOnly)
                {
                    if (previous != null)
                        value = previous[column.FieldName] is DBNull ? null : Convert.ToString(previous[column.FieldName], CultureInfo.InvariantCulture);
                    else
                        TryNormalize(column, string.IsNullOrEmpty(column.DefaultInsertValue) ? column.DefaultValue : column.DefaultInsertValue, out value);
                }
                else if (column.Type == 26 && file != null && file.ContentLength > 0)
                {
                    var data = new byte[file.ContentLength];
                    file.InputStream.Read(data, 0, data.Length);
                    var fileName = Path.GetFileName(file.FileName);
                    value = Convert.ToInt32(Database.Scalar("INSERT INTO ListItemFile (FileName, Data) VALUES (@p0, @p1); SELECT last_insert_rowid();", fileName, data)) + ":" + fileName;
                }
                else if (column.Type == 26)
                    value = fieldValues[column.FieldName] == "remove" || previous == null || previous[column.FieldName] is DBNull ? null : previous[column.FieldName].ToString();
                else if (!TryNormalize(column, fieldValues[column.FieldName], out value))
                    alerts.Add(new Alert { Message = column.Title + " alanının değeri geçersiz." });
                row[column.FieldName] = value;

                // Lengths are measured on the stored form, so a file value's length includes its
                // id prefix.
                if (value == null && column.IsRequired)
                    alerts.Add(new Alert { Message = column.Title + " alanı zorunludur." });
                if (value != null && column.MinLength.HasValue && value.Length < column.MinLength)
                    alerts.Add(new Alert { Message = column.Title + " alanı en az " + column.MinLength + " karakter olmalıdır." });
                // A MaxLength of 0 or less means no upper limit.
                if (value != null && column.MaxLength.HasValue && column.MaxLength > 0 && value.Length > column.MaxLength)
                    alerts.Add(new Alert { Message = column.Title + " alanı en çok " + column.MaxLength + " karakter olabilir." });
                // Uniqueness is checked against the current version, draft or published, of every
                // other non-deleted item in the same language.
                if (value != null && column.IsUnique && Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM " + History(list) + " h JOIN Content c ON c.LiveBundleGuid = h.BundleGuid AND c.IsDeleted = 0 WHERE h.[" + column.FieldName + "] = @p0 AND h.SiteLanguageId = @p1 AND h.ContentId <> @p2", value, siteLanguageId, contentId)) > 0)
                    alerts.Add(new Alert { Message = column.Title + " alanının değeri başka bir kayıtta var, tekil olmalıdır." });
            }
            return row;
        }

        /// <summary>Writes a new version of the item in one site language, carrying the other languages of its current version along.</summary>
        private InsertResult SaveVersion(ListViewModel list, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, Guid userId, HttpFileCollectionBase files)
        {
            // Without a given ContentId the item is new and gets a fresh one.
            var result = new InsertResult { ResultType = ResultType.Failed, ContentId = contentId ?? Guid.NewGuid() };
            var content = GetContentById(result.ContentId);
            // previous is null for a new item and for a language not yet saved in the current
            // version.
            var previous = content == null || content.LiveBundleGuid == null ? null : VersionRow(list, content.LiveBundleGuid, siteLanguageId);
            var row = ReadValues(list, result.ContentId, siteLanguageId, fieldValues, files, previous, result.Alerts);
            // Any alert stops the save before anything is written.
            if (result.Alerts.Any())
                return result;

            // Every save gets its own bundle, so older versions stay readable in History.
            var bundle = Guid.NewGuid().ToString();
            // A ContentId with no Content row, given or new, gets one created before its first
            // History row.
            if (content == null)
                Database.Execute("INSERT INTO Content (ContentId, ListId, CreatedBy, CreateDate) VALUES (@p0, @p1, @p2, @p3)", result.ContentId, list.Id, userId, DateTime.Now);
            else if (content.LiveBundleGuid != null)
                CopyOtherLanguages(list, content.LiveBundleGuid, bundle, siteLanguageId);
            // These are set after the column values, so they win over a list column of the same
            // name.
            row["ContentId"] = result.ContentId;
            row["SiteLanguageId"] = siteLanguageId;
            row["BundleGuid"] = bundle;
            row["CreatedBy"] = userId;
            row["CreateDate"] = DateTime.Now;
            // A Dictionary lists Keys and Values in the same order, so each column lines up with
            // its @pN value.
            Database.Execute("INSERT INTO " + History(list) + " (" + string.Join(", ", row.Keys.Select(k => "[" + k + "]")) + ") VALUES (" + string.Join(", ", row.Keys.Select((k, i) => "@p" + i)) + ")", row.Values.ToArray());
            // IsLive 0 marks the list table as behind the new version, and IsDeleted 0 brings back
            // a deleted item on save.
            Database.Execute("UPDATE Content SET LiveBundleGuid = @p0, IsLive = 0, IsDeleted = 0, UpdateDate = @p1 WHERE ContentId = @p2", bundle, DateTime.Now, result.ContentId);
            result.ResultType = ResultType.Success;
            return result;
        }

        /// <summary>Publishes the item's current version: it is copied into the items table and its task ends.</summary>
        private static void Publish(ListViewModel list, Guid contentId)
        {
            // Deleting before inserting leaves exactly the current version's rows, one per
            // language, in the list table.
            var columns = StoredColumns(list);
            Database.Execute("DELETE FROM [" + list.TableName + "] WHERE ContentId = @p0", contentId);
            Database.Execute("INSERT INTO [" + list.TableName + "] (BundleGuid, " + columns + ") SELECT BundleGuid, " + columns + " FROM " + History(list) + " WHERE BundleGuid = (SELECT LiveBundleGuid FROM Content WHERE ContentId = @p0)", contentId);
            // Ends the item's open tasks before the Content row's TaskId is cleared.
            Database.Execute("UPDATE Task SET IsTerminated = 1, UpdateDate = @p1 WHERE ContentId = @p0 AND IsTerminated = 0", contentId, DateTime.Now);
            Database.Execute("UPDATE Content SET IsLive = 1, IsDeleted = 0, TaskId = NULL, UpdateDate = @p1 WHERE ContentId = @p0", contentId, DateTime.Now);
        }

        private InsertResult SaveAndOpenTask(ListViewModel list, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, Guid userId, HttpFileCollectionBase files)
        {
            // A task is opened only when the save succeeded, so a rejected form leaves the
            // workflow untouched.
            var result = SaveVersion(list, contentId, siteLanguageId, fieldValues, userId, files);
            if (result.ResultType == ResultType.Success)
                TaskManagerService.OpenAtFirstStep(list.Id, result.ContentId, userId);
            return result;
        }

        public InsertResult InsertListItem(int listId, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files)
        {
            // Insert and update take the same path; an existing ContentId simply gets a new
            // version.
            return SaveAndOpenTask(GetListById(listId), contentId, siteLanguageId, fieldValues, user.Id, files);
        }

        public UpdateResult UpdateListItem(int listId, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files)
        {
            return SaveAndOpenTask(GetListById(listId), contentId, siteLanguageId, fieldValues, user.Id, files);
        }

        /// <summary>Saves and publishes at once.</summary>
        public InsertResult AddAndApproveListItem(string tableName, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, Guid userId, HttpFileCollectionBase files)
        {
            // The list is found by its table name, not by its Id.
            var list = Database.Single<ListViewModel>("SELECT * FROM List WHERE TableName = @p0", tableName);
            var result = SaveVersion(list, contentId, siteLanguageId, fieldValues, userId, files);
            if (result.ResultType == ResultType.Success)
                Publish(list, result.ContentId);
            return result;
        }

        /// <summary>Saves the version, then moves its task to the next workflow step, or publishes it after the last one.</summary>
        public UpdateResult ApproveListItem(ListViewModel list, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files)
        {
            var task = TaskManagerService.OpenTask(contentId);
            // The role that must approve is the open task's, or the list's first step when there
            // is no task; a list with no steps needs no role.
            var step = task != null ? task.RoleId : TaskManagerService.Steps(list.Id).Select(s => (Guid?)s.RoleId).FirstOrDefault();
            if (step.HasValue && !TaskManagerService.RolesOf(user.Id).Contains(step.Value))
                return new UpdateResult { ResultType = ResultType.Failed, Alerts = { new Alert { Message = "Bu iş akışı adımını onaylama yetkiniz yok." } } };
            var result = SaveAndOpenTask(list, contentId, siteLanguageId, fieldValues, user.Id, files);
            if (result.ResultType != ResultType.Success)
                return result;
            // Read again because SaveAndOpenTask may have just opened a task; when there is none,
            // or MoveToNextStep answers false, the version is published.
            task = TaskManagerService.OpenTask(contentId);
            if (task == null || !TaskManagerService.MoveToNextStep(task))
                Publish(list, contentId);
            return result;
        }

        public UpdateResult RejectListItem(int listId, Guid contentId, Guid userId)
        {
            // Rejecting needs an open task; the new task state is set by
            // TaskManagerService.Reject.
            var task = TaskManagerService.OpenTask(contentId);
            if (task == null)
                return new UpdateResult { ResultType = ResultType.Failed, Alerts = { new Alert { Message = "Bu içerik için açık bir görev yok." } } };
            TaskManagerService.Reject(task);
            return new UpdateResult { ResultType = ResultType.Success };
        }

        public UpdateResult UnPublishListItem(int listId, Guid contentId, Guid userId)
        {
            // Only the rows in the list table go; History and Content keep the item, now marked
            // not live.
            Database.Execute("DELETE FROM [" + GetListById(listId).TableName + "] WHERE ContentId = @p0", contentId);
            Database.Execute("UPDATE Content SET IsLive = 0, UpdateDate = @p1 WHERE ContentId = @p0", contentId, DateTime.Now);
            return new UpdateResult { ResultType = ResultType.Success };
        }

        public UpdateResult DeleteListItem(int listId, Guid contentId, Guid userId)
        {
            // A soft delete: the item is unpublished, all its tasks end and it is marked
            // IsDeleted, while its versions stay.
            UnPublishListItem(listId, contentId, userId);
            Database.Execute("UPDATE Task SET IsTerminated = 1 WHERE ContentId = @p0", contentId);
            Database.Execute("UPDATE Content SET IsDeleted = 1, TaskId = NULL WHERE ContentId = @p0", contentId);
            return new UpdateResult { ResultType = ResultType.Success };
        }

        /// <summary>Writes a version of the item without the site language.</summary>
        public UpdateResult DeleteListItemSiteLanguage(int listId, Guid contentId, int siteLanguageId, Guid userId)
        {
            // siteLanguageId is the SiteLanguage Id; its ContentId is the Guid that item rows keep
            // as SiteLanguageId.
            var list = GetListById(listId);
            var content = GetContentById(contentId);
            var language = Database.Single<SiteLanguageViewModel>("SELECT ContentId FROM SiteLanguage WHERE Id = @p0", siteLanguageId);
            if (content == null || language == null)
                return new UpdateResult { ResultType = ResultType.Failed, Alerts = { new Alert { Message = "Kayıt bulunamadı." } } };
            var bundle = Guid.NewGuid().ToString();
            // The new bundle holds every other language of the current version; the removed
            // language's live rows go too, and open tasks are pointed at the new bundle.
            CopyOtherLanguages(list, content.LiveBundleGuid, bundle, language.ContentId);
            Database.Execute("DELETE FROM [" + list.TableName + "] WHERE ContentId = @p0 AND SiteLanguageId = @p1", contentId, language.ContentId);
            Database.Execute("UPDATE Content SET LiveBundleGuid = @p0, IsLive = 0, UpdateDate = @p1 WHERE ContentId = @p2", bundle, DateTime.Now, contentId);
            Database.Execute("UPDATE Task SET BundleGuid = @p0 WHERE ContentId = @p1 AND IsTerminated = 0", bundle, contentId);
            return new UpdateResult { ResultType = ResultType.Success };
        }

        public ContentViewModel GetContentById(Guid contentId)
        {
            return Database.Single<ContentViewModel>("SELECT * FROM Content WHERE ContentId = @p0", contentId);
        }

        public DataTable GetLastListItemVersionByListIdContentId(int listId, Guid? contentId)
        {
            // The newest History row of the item, whatever its bundle or language.
            return Database.Table("SELECT * FROM " + History(GetListById(listId)) + " WHERE ContentId = @p0 ORDER BY Id DESC LIMIT 1", contentId);
        }

        public List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListId(int listId)
        {
            // The active site languages in Id order.
            return Database.Query<ListVersionSiteLanguageViewModel>("SELECT Id AS SiteLanguageId, Title AS SiteLanguageTitle, ContentId AS SiteLanguageContentId FROM SiteLanguage WHERE IsActive = 1 ORDER BY Id");
        }

        /// <summary>The active site languages, each with the item's title in its current version (ContentId is null where it has none).</summary>
        public List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListIdContentId(int listId, Guid contentId)
        {
            return Database.Query<ListVersionSiteLanguageViewModel>(
                "SELECT l.Id AS SiteLanguageId, l.Title AS SiteLanguageTitle, l.ContentId AS SiteLanguageContentId, h.ContentId, h.Title FROM SiteLanguage l " +
                "LEFT JOIN Content c ON c.ContentId = @p0 LEFT JOIN " + History(GetListById(listId)) + " h ON h.BundleGuid = c.LiveBundleGuid AND h.SiteLanguageId = l.ContentId WHERE l.IsActive = 1 ORDER BY l.Id", contentId);
        }

        public List<ListHistorySiteLanguageViewModel> GetListItemHistory(int listId, Guid contentId)
        {
            // Every version row of the item, newest first: one row per language per bundle.
            return Database.Query<ListHistorySiteLanguageViewModel>("SELECT Id, ContentId, SiteLanguageId, BundleGuid, CreateDate FROM " + History(GetListById(listId)) + " WHERE ContentId = @p0 ORDER BY Id DESC", contentId);
        }

        public List<ListHistorySiteLanguageViewModel> GetListHistorySiteLanguagesByListIdBundleGuid(int listId, string bundleGuid)
        {
            return Database.Query<ListHistorySiteLanguageViewModel>("SELECT Id, ContentId, SiteLanguageId, BundleGuid, CreateDate FROM " + History(GetListById(listId)) + " WHERE BundleGuid = @p0 ORDER BY Id", bundleGuid);
        }

        public NameValueCollection GetListItemByListIdContentIdSitelanguageId(int listId, Guid contentId, Guid siteLanguageId)
        {
            var content = GetContentById(contentId);
            // Reads the current version; an unknown item gives an empty collection.
            return ToCollection(content == null ? null : VersionRow(GetListById(listId), content.LiveBundleGuid, siteLanguageId));
        }

        public NameValueCollection GetListItemByListIdContentIdSitelanguageIdBundleGuid(int listId, Guid contentId, Guid siteLanguageId, string bundleGuid)
        {
            // Reads any version, such as one chosen from the history, not just the current one.
            return ToCollection(VersionRow(GetListById(listId), bundleGuid, siteLanguageId));
        }

        public byte[] GetListItemFile(int listId, int listItemVersionId, int listItemColumnId)
        {
            // The column must belong to the list; a missing column or an empty value gives 404,
            // otherwise the file id is the part before the first colon, 17 for "17:report.pdf".
            var column = Database.Single<ListColumnViewModel>("SELECT * FROM ListColumn WHERE Id = @p0 AND ListId = @p1", listItemColumnId, listId);
            var value = column == null ? null : Database.Scalar("SELECT [" + column.FieldName + "] FROM " + History(GetListById(listId)) + " WHERE Id = @p0", listItemVersionId) as string;
            if (value == null)
                throw new HttpException(404, "Dosya bulunamadı");
            return (byte[])Database.Scalar("SELECT Data FROM ListItemFile WHERE Id = @p0", int.Parse(value.Split(':')[0]));
        }

        /// <summary>The live items of a list in a site language (by its slug): their ContentId and Title.</summary>
        public IEnumerable<ForeignKeyValueViewModel> GetForeignKeyValuesByListName(string tableName, string language)
        {
            // The table name has to pass CheckIdentifier before it goes into the SQL; the language
            // is matched by its slug.
            CheckIdentifier(tableName, "Tablo adı");
            return Database.Query<ForeignKeyValueViewModel>("SELECT t.ContentId AS Id, t.Title FROM [" + tableName + "] t JOIN SiteLanguage l ON l.ContentId = t.SiteLanguageId WHERE l.Slug = @p0", language);
        }

        /// <summary>
        /// History rows joined to Content on the current bundle, so each item counts once per
        /// language. isLive 2 selects deleted items; 0 or 1 selects non-deleted items with that
        /// IsLive value.
        /// </summary>
        private Query ItemQuery(int listId, Dictionary<string, object> filters, int isLive)
        {
            var list = GetListById(listId);
            var columns = GetListColumnsByListId(listId);
            var query = TalnovioObject.Query(list.TableName + "History").History(false)
                .Join("Content", JALNOREL.Common.Models.ViewModels.JoinType.Inner, "Content.LiveBundleGuid = [" + list.TableName + "History].BundleGuid");
            query = isLive == 2 ? query.Where("Content.IsDeleted", 1) : query.Where("Content.IsLive", isLive).Where("Content.IsDeleted", 0);
            // A key "Filter12" with value "abc" matches column 12's field against "%abc%"; null
            // values and keys of no column are ignored.
            foreach (var filter in filters.Where(f => f.Value != null && f.Key.StartsWith("Filter")))
            {
                var column = columns.FirstOrDefault(c => "Filter" + c.Id == filter.Key);
                if (column != null)
                    query = query.WhereLike("[" + list.TableName + "History].[" + column.FieldName + "]", "%" + filter.Value + "%");
            }
            return query;
        }

        public int? GetListItemCountByListId(int listId, Dictionary<string, object> filters, int isLive, string language)
        {
            var siteLanguage = Database.Single<SiteLanguageViewModel>("SELECT ContentId FROM SiteLanguage WHERE Slug = @p0", language);
            // An unknown slug filters on Guid.Empty; the count is read from the TotalRow out
            // parameter, and a failed query answers null.
            var result = ItemQuery(listId, filters, isLive).Where("SiteLanguageId", siteLanguage == null ? Guid.Empty : siteLanguage.ContentId).Limit(0).ToResult();
            return result.ResultCode == ResultCode.Success ? (int?)Convert.ToInt32(result.OutParameters["TotalRow"]) : null;
        }

        public DataTable GetListItemsByListIdFieldNames(int listId, Dictionary<string, object> filters, string orderBy, int startRow, int endRow, int isLive, int siteLanguageId)
        {
            var language = Database.Single<SiteLanguageViewModel>("SELECT ContentId FROM SiteLanguage WHERE Id = @p0", siteLanguageId);
            var query = ItemQuery(listId, filters, isLive).Where("SiteLanguageId", language == null ? Guid.Empty : language.ContentId);
            // "Title DESC, Id" sorts by Title descending then Id ascending; only uppercase "DESC"
            // reverses, and names that are not plain identifiers are skipped.
            foreach (var sort in (orderBy ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().Split(' ')))
                if (System.Text.RegularExpressions.Regex.IsMatch(sort[0], "^[A-Za-z_][A-Za-z0-9_]*$"))
                    query = sort.Length > 1 && sort[1] == "DESC" ? query.SortDesc(sort[0]) : query.SortAsc(sort[0]);
            // startRow 20 and endRow 30 give a page size of 10 and page 3; endRow at or below
            // startRow gives size 0 and page 1.
            var pageSize = Math.Max(endRow - startRow, 0);
            var result = query.Paging(pageSize, pageSize == 0 ? 1 : startRow / pageSize + 1).ToResult();
            // An empty table stands in when the query returned no tables.
            return result.Results.FirstOrDefault() ?? new DataTable();
        }
    }
}

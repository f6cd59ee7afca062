/*
 * Manages the CMS's list definitions in the List, ListColumn, ListPermission, ListRelation and
 * ListWorkflow tables, and keeps each list's physical SQLite tables in step with them. Creating a
 * list builds the items table and its History twin, then stores three system column rows. Adding
 * or renaming a column alters both tables the same way, so their shapes stay identical. Table and
 * field names are checked against an identifier pattern before they are spliced into DDL, while
 * values travel as @pN parameters through the static Database helper. Both services are registered
 * as singletons through [Dependency].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Runtime.Dependency;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// Lists are the CMS's own tables: each has an items table and its …History table (every version of every item),
    /// with the system columns Id, ContentId, SiteLanguageId, BundleGuid and Title.
    /// </summary>
    [Dependency(typeof(IListManagerService), ComponentLifeStyle.Singleton)]
    public partial class ListManagerService : IListManagerService
    {
        /// <summary>
        /// Allows a letter or underscore first and then letters, digits or underscores, so "Title2"
        /// and "_x" pass while "2Title", "my-field" and "a]b" fail; these names are later pasted
        /// inside [ ] in CREATE and ALTER statements.
        /// </summary>
        private static readonly Regex Identifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>SQLite's form of SQL Server's NEWID(): the ContentId that a list's row gets when an insert names none.</summary>
        private const string NewGuid = "lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))";

        /// <summary>
        /// Maps a column's Type to the SQLite type used by ALTER TABLE ADD COLUMN: 3 and 21 give
        /// INTEGER, 19 gives REAL, and any other value, such as 1 or 7, gives TEXT.
        /// </summary>
        public static string SqlType(int dataType)
        {
            return dataType == 3 || dataType == 21 ? "INTEGER" : dataType == 19 ? "REAL" : "TEXT";
        }

        /// <summary>
        /// A null name fails the same way as a malformed one; the message starts with the caller's
        /// label and ends with the rejected name.
        /// </summary>
        private static void CheckIdentifier(string name, string what)
        {
            if (name == null || !Identifier.IsMatch(name))
                throw new ArgumentException(what + " yalnızca harf, rakam ve _ içerebilir ve harfle başlamalıdır: " + name);
        }

        public ListViewModel GetListById(int listId)
        {
            return Database.Single<ListViewModel>("SELECT * FROM List WHERE Id = @p0", listId);
        }

        public List<ListViewModel> GetAllList()
        {
            return Database.Query<ListViewModel>("SELECT * FROM List ORDER BY Title");
        }

        /// <summary>One page of the lists that the user's roles may read, filtered by title and table name.</summary>
        public PagedList<ListViewModel> GetPagedListByFilter(string listName, string tableName, int page, int pageSize, Guid userId)
        {
            const string where = "FROM List l WHERE l.Title LIKE @p0 AND l.TableName LIKE @p1 AND EXISTS (SELECT 1 FROM ListPermission p JOIN UserRole ur ON ur.RoleId = p.RoleId WHERE p.ListId = l.Id AND p.AllowRead = 1 AND ur.UserId = @p2)";
            // One argument array serves both the count and the page query; page 3 with pageSize 20
            // gives offset 40, and page 0 or a negative page is treated as page 1 (offset 0); a
            // null or empty filter becomes "%%", which matches every value.
            object[] args = { "%" + listName + "%", "%" + tableName + "%", userId, pageSize, (Math.Max(page, 1) - 1) * pageSize };
            var result = new PagedList<ListViewModel> { TotalCount = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) " + where, args)) };
            result.AddRange(Database.Query<ListViewModel>("SELECT l.* " + where + " ORDER BY l.Title LIMIT @p3 OFFSET @p4", args));
            return result;
        }

        /// <summary>Creates the list, its two tables and its system columns; answers the new list (the model given stays as it was).</summary>
        public ListViewModel InsertList(ListViewModel list)
        {
            CheckIdentifier(list.TableName, "Tablo adı");
            // sqlite_master lists every schema object, so the list is refused if either its table
            // name or the History name is already taken in any letter case.
            if (Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = @p0 COLLATE NOCASE OR name = @p1 COLLATE NOCASE", list.TableName, list.TableName + "History")) > 0)
                throw new ArgumentException("Bu tablo adı zaten kullanılıyor: " + list.TableName);
            // Both tables get the same system columns; ContentId fills itself from the NewGuid
            // expression when an insert leaves it out.
            foreach (var table in new[] { list.TableName, list.TableName + "History" })
                Database.Execute("CREATE TABLE [" + table + "] (Id INTEGER PRIMARY KEY AUTOINCREMENT, ContentId TEXT NOT NULL DEFAULT (" + NewGuid + "), SiteLanguageId TEXT, BundleGuid TEXT, Title TEXT, CreatedBy TEXT, CreateDate TEXT)");
            // The result of the insert is used as the new list's Id, which the column rows below
            // point to.
            var listId = Database.Insert("List", list);
            // Id (Type 3, INTEGER) and ContentId (Type 1) are hidden and read-only; only Title is
            // shown in the grid, filterable, editable and required. SortOrder follows the array
            // index: 0, 1, 2.
            var system = new[] { new { Field = "Id", Title = "Id", Type = 3 }, new { Field = "ContentId", Title = "ContentId", Type = 1 }, new { Field = "Title", Title = "Başlık", Type = 1 } };
            for (int i = 0; i < system.Length; i++)
            {
                var isTitle = system[i].Field == "Title";
                Database.Insert("ListColumn", new ListColumnViewModel
                {
                    ListId = listId, FieldName = system[i].Field, Title = system[i].Title, Type = system[i].Type, IsSystem = true, IsStoredInDb = true,
                    IsHidden = !isTitle, IsReadOnly = !isTitle, IsGrid = isTitle, IsFilter = isTitle, IsRequired = isTitle, SortOrder = i,
                    CreatedBy = list.CreatedBy, CreateDate = list.CreateDate, UpdatedBy = list.UpdatedBy, UpdateDate = list.UpdateDate
                });
            }
            return GetListById(listId);
        }

        public ListViewModel ListUpdate(ListViewModel list)
        {
            // TableName is not among the updated fields, so the list keeps pointing at the tables
            // created for it.
            Database.Execute("UPDATE List SET Title = @p0, Type = @p1, IsActive = @p2, UpdatedBy = @p3, UpdateDate = @p4 WHERE Id = @p5",
                list.Title, list.Type, list.IsActive, list.UpdatedBy, list.UpdateDate, list.Id);
            return GetListById(list.Id);
        }

        public List<ListColumnViewModel> GetListColumnsByListId(int listId)
        {
            return Database.Query<ListColumnViewModel>("SELECT * FROM ListColumn WHERE ListId = @p0 ORDER BY SortOrder, Id", listId);
        }

        /// <summary>Saves the Added and Modified columns; an added column is added to both of the list's tables, a renamed one renamed in both.</summary>
        public int UpdateListColumns(List<ListColumnViewModel> columns)
        {
            var count = 0;
            // Rows in any other RowState are skipped and not counted.
            foreach (var column in columns.Where(c => c.RowState == "Added" || c.RowState == "Modified"))
            {
                CheckIdentifier(column.FieldName, "Alan adı");
                var list = GetListById(column.ListId);
                var saved = Database.Single<ListColumnViewModel>("SELECT * FROM ListColumn WHERE Id = @p0 AND ListId = @p1", column.Id, column.ListId);
                var other = Database.Single<ListColumnViewModel>("SELECT * FROM ListColumn WHERE ListId = @p0 AND FieldName = @p1 COLLATE NOCASE", column.ListId, column.FieldName);
                // Throws in two cases. The first is when another ListColumn row of this list has
                // the name in any case and is not this column's saved row. The second is when the
                // column is new, or its name changes beyond letter case, and the items table
                // already has a physical column with that name. Renaming "Price" to "price" passes
                // both checks.
                if (other != null && (column.RowState == "Added" || saved == null || other.Id != saved.Id)
                    || (column.RowState == "Added" || saved != null && !string.Equals(saved.FieldName, column.FieldName, StringComparison.OrdinalIgnoreCase))
                    && Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM pragma_table_info(@p0) WHERE name = @p1 COLLATE NOCASE", list.TableName, column.FieldName)) > 0)
                    throw new ArgumentException("Bu alan adı listede zaten var: " + column.FieldName);
                if (column.RowState == "Added")
                {
                    // The ListColumn row is stored first; its new Id is written back onto the
                    // caller's object.
                    column.Id = Database.Insert("ListColumn", column);
                    foreach (var table in new[] { list.TableName, list.TableName + "History" })
                        Database.Execute("ALTER TABLE [" + table + "] ADD COLUMN [" + column.FieldName + "] " + SqlType(column.Type));
                }
                else
                {
                    if (saved.IsSystem && saved.FieldName != column.FieldName)
                        throw new ArgumentException("Sistem alanının adı değiştirilemez: " + saved.FieldName);
                    // IsSystem always comes from the stored row, so a caller cannot turn a system
                    // column into an ordinary one or the reverse.
                    column.IsSystem = saved.IsSystem;
                    Database.Update("ListColumn", column);
                    // This comparison is case-sensitive, unlike the duplicate check. A case-only
                    // rename such as "Price" to "price" therefore still renames the column in both
                    // tables.
                    if (saved.FieldName != column.FieldName)
                        foreach (var table in new[] { list.TableName, list.TableName + "History" })
                            Database.Execute("ALTER TABLE [" + table + "] RENAME COLUMN [" + saved.FieldName + "] TO [" + column.FieldName + "]");
                }
                // Marks the caller's object as saved; the returned count covers only the Added and
                // Modified rows handled here.
                column.RowState = "UnChanged";
                count++;
            }
            return count;
        }

        public List<ListPermissionViewModel> GetListPermissionByListId(int listId)
        {
            // The LEFT JOIN keeps a permission whose role row is gone; its RoleName is then null.
            return Database.Query<ListPermissionViewModel>("SELECT p.*, r.Title AS RoleName FROM ListPermission p LEFT JOIN Role r ON r.Id = p.RoleId WHERE p.ListId = @p0 ORDER BY p.Id", listId);
        }

        public ListPermissionViewModel InsertListPermission(ListPermissionViewModel permission)
        {
            permission.Id = Database.Insert("ListPermission", permission);
            return permission;
        }

        public ListPermissionViewModel UpdateListPermission(ListPermissionViewModel permission)
        {
            Database.Execute("UPDATE ListPermission SET RoleId = @p0, AllowRead = @p1, AllowChange = @p2, AllowDelete = @p3, UpdateBy = @p4, UpdateDate = @p5 WHERE Id = @p6",
                permission.RoleId, permission.AllowRead, permission.AllowChange, permission.AllowDelete, permission.UpdateBy, permission.UpdateDate, permission.Id);
            // Reads the row back, so the answer shows what was stored rather than the object
            // passed in.
            return Database.Single<ListPermissionViewModel>("SELECT * FROM ListPermission WHERE Id = @p0", permission.Id);
        }

        public int DeleteListPermission(int id)
        {
            return Database.Execute("DELETE FROM ListPermission WHERE Id = @p0", id);
        }

        public List<ListRelationViewModel> GetListRelationByListId(int listId)
        {
            return Database.Query<ListRelationViewModel>("SELECT * FROM ListRelation WHERE ListId = @p0 ORDER BY Id", listId);
        }

        /// <summary>Fills the relation's list and related table from its column and related list.</summary>
        private static ListRelationViewModel Complete(ListRelationViewModel relation)
        {
            // ListId is taken from the chosen column's list and RelatedListTableName from the
            // related list; any values the caller set for these are overwritten.
            var column = Database.Single<ListColumnViewModel>("SELECT * FROM ListColumn WHERE Id = @p0", relation.ListColumnId);
            var related = Database.Single<ListViewModel>("SELECT * FROM List WHERE Id = @p0", relation.RelatedListId);
            if (column == null || related == null)
                throw new ArgumentException("İlişki için bir alan ve bir liste seçmeniz gerekmektedir");
            relation.ListId = column.ListId;
            relation.RelatedListTableName = related.TableName;
            return relation;
        }

        public ListRelationViewModel InsertListRelation(ListRelationViewModel relation)
        {
            // Complete runs before the insert, so the stored row carries the derived ListId and
            // table name; the same object comes back with its new Id.
            relation.Id = Database.Insert("ListRelation", Complete(relation));
            return relation;
        }

        public ListRelationViewModel UpdateListRelation(ListRelationViewModel relation)
        {
            Database.Update("ListRelation", Complete(relation));
            return relation;
        }

        public int DeleteListRelation(int id)
        {
            return Database.Execute("DELETE FROM ListRelation WHERE Id = @p0", id);
        }
    }

    [Dependency(typeof(IWorkflowManagerService), ComponentLifeStyle.Singleton)]
    public class WorkflowManagerService : IWorkflowManagerService
    {
        public ListWorkflowViewModel InsertListWorkflow(ListWorkflowViewModel workflow)
        {
            workflow.Id = Database.Insert("ListWorkflow", workflow);
            return workflow;
        }

        public List<ListWorkflowViewModel> GetListWorkflowsByListId(int listId)
        {
            // Order is bracketed because it is an SQL keyword; Id breaks ties between equal
            // orders.
            return Database.Query<ListWorkflowViewModel>("SELECT * FROM ListWorkflow WHERE ListId = @p0 ORDER BY [Order], Id", listId);
        }

        public ListWorkflowViewModel GetListWorkflowById(int id)
        {
            return Database.Single<ListWorkflowViewModel>("SELECT * FROM ListWorkflow WHERE Id = @p0", id);
        }

        public ListWorkflowViewModel UpdateListWorkflow(ListWorkflowViewModel workflow)
        {
            // Returns the object as given, without reading the stored row back.
            Database.Update("ListWorkflow", workflow);
            return workflow;
        }

        public int DeleteListWorkflow(int id)
        {
            return Database.Execute("DELETE FROM ListWorkflow WHERE Id = @p0", id);
        }
    }
}

/*
 * Defines the data shapes passed between services, controllers and views. They cover accounts and
 * roles, site settings, lists with their columns, relations, permissions and workflow steps, list
 * items, pages and plugins. They carry no logic beyond constructors that start collections empty.
 * Nullable properties keep "not set" apart from a default. When Database.Query fills them, a NULL
 * column becomes null in a nullable property but 0, false or an empty Guid in a non-nullable one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.Mvc;
using JALNOREL.Common.Models.Enumeration;

namespace JALNOREL.Common.Models.ViewModels
{
    /// <summary>
    /// Inner is 0 and LeftOuter is 1; Database.ToDb stores enum values as these integers.
    /// </summary>
    public enum JoinType
    {
        Inner,
        LeftOuter
    }

    /// <summary>
    /// The login action reads this from Session["Account"]. User supplies the ticket's name and id,
    /// and each RoleSlug in UserRoleSites follows the id in the ticket's user data; a null
    /// UserRoleSites counts as no roles.
    /// </summary>
    public class AccountViewModel
    {
        public string Message { get; set; }
        public bool Status { get; set; }
        public UserViewModel User { get; set; }
        public IList<UserRoleViewModel> UserRoleSites { get; set; }
    }

    /// <summary>
    /// Id becomes Session["UserId"] at login, and BaseController.UserId parses it back, giving
    /// Guid.Empty when the entry is missing or not a Guid. IsLDAPUser is nullable, so null stays
    /// distinct from false.
    /// </summary>
    public class UserViewModel
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Slug { get; set; }
        public string UserName { get; set; }
        public bool? IsLDAPUser { get; set; }
    }

    /// <summary>
    /// BaseController.RoleId takes the RoleId of the first entry in the role list, or Guid.Empty
    /// when the list is empty.
    /// </summary>
    public class UserRoleViewModel
    {
        public Guid RoleId { get; set; }
        public string RoleSlug { get; set; }
    }

    public class RoleViewModel
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Slug { get; set; }
    }

    public class SiteViewModel
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// SettingContext matches Id against DefaultSiteLanguageId among active languages and uses that
    /// language's Slug as DefaultLanguage.
    /// </summary>
    public class SiteLanguageViewModel
    {
        public int Id { get; set; }
        public Guid ContentId { get; set; }
        public string Title { get; set; }
        public string Slug { get; set; }
    }

    public class SiteMapLastUpdateViewModel
    {
        public DateTime PageLastUpdateDate { get; set; }
        public DateTime SiteLanguageLastUpdateDate { get; set; }
    }

    /// <summary>
    /// SettingContext reads only three parts of this: UserAuthenticationOption, the four LDAP
    /// server fields (copied only when the option is not local) and DefaultSiteLanguageId. The
    /// other fields are not read there.
    /// </summary>
    public class SettingViewModel
    {
        public int Id { get; set; }
        public int DataCacheOption { get; set; }
        public int DataCacheDuration { get; set; }
        public string MemCachedServer { get; set; }
        public string MemcachedPoolName { get; set; }
        public int MemcachedServerPort { get; set; }
        public bool? IsMailServerAuthenticated { get; set; }
        public string MailServerUserName { get; set; }
        public string MailServerPassword { get; set; }
        public string MailServer { get; set; }
        public int MailServerPort { get; set; }
        public bool? IsProxyEnabled { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyServerPort { get; set; }
        public bool? IsProxyServerAuthenticated { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public int UserAuthenticationOption { get; set; }
        public string LdapServer { get; set; }
        public int LdapServerPort { get; set; }
        public string LdapServerUserName { get; set; }
        public string LdapServerPassword { get; set; }
        public DateTime UpdateDate { get; set; }
        public Guid UpdatedBy { get; set; }
        public string ManagementLogoUrl { get; set; }
        public bool SaveTheDataInPlace { get; set; }
        public bool IsXsltActive { get; set; }
        public string YouTubeApplicationName { get; set; }
        public string YouTubeDeveloperKey { get; set; }
        public string YouTubeUserName { get; set; }
        public string YouTubePassword { get; set; }
        public Guid GuestUserId { get; set; }
        public int DefaultSiteLanguageId { get; set; }
    }

    /// <summary>
    /// CreateDate and CreateDateString are separate properties, and nothing here keeps them in
    /// step; FileSize is a long, so sizes beyond int's range fit.
    /// </summary>
    public class BlobDataFileViewModel
    {
        public string Filename { get; set; }
        public bool IsImage { get; set; }
        public string FileDirectory { get; set; }
        public string CreateDateString { get; set; }
        public long FileSize { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class ColumnInfo
    {
        public string FieldName { get; set; }
        public string ColumnTitle { get; set; }
        public int ColumnType { get; set; }
        public Type ColumnDataType { get; set; }
        public int ColumnId { get; set; }
        public bool IsStoredInDb { get; set; }
    }

    public class DataSourceParameterListViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class DataTypeViewModel
    {
        public int DataType { get; set; }
        public string DataTypeName { get; set; }
    }

    /// <summary>
    /// The value is held as a string whatever the int DataType code says.
    /// </summary>
    public class DefaultValueModel
    {
        public int DataType { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// LookupListId is nullable, so a parameter without a lookup list keeps null rather than 0. The
    /// three nested view models may be null, and nothing here ties them to DataType or
    /// DefaultValue.
    /// </summary>
    public class DataSourceParameterViewModel
    {
        public int Id { get; set; }
        public int DataSourceId { get; set; }
        public string Name { get; set; }
        public int DataType { get; set; }
        public string DefaultValue { get; set; }
        public int? LookupListId { get; set; }
        public bool IsOut { get; set; }
        public DataTypeViewModel DataTypeViewModel { get; set; }
        public DefaultValueModel DefaultValueViewModel { get; set; }
        public DataSourceParameterListViewModel ListViewModel { get; set; }
    }

    /// <summary>
    /// DataSourceType is a short; Database.FromDb converts it with Convert.ChangeType, which throws
    /// OverflowException for stored values beyond short's range.
    /// </summary>
    public class DataSourceViewModel
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Query { get; set; }
        public short DataSourceType { get; set; }
        public int CacheDuraction { get; set; }
        public string StoredProcedureName { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid CreatedBy { get; set; }
        public string Action { get; set; }
        public string ListNames { get; set; }
    }

    public class ListViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string TableName { get; set; }
        public int Type { get; set; }
        public bool IsActive { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdatedBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    /// <summary>
    /// MinLength and MaxLength are nullable, so an unset bound stays distinct from 0; the many bool
    /// flags are independent and nothing here checks their combinations.
    /// </summary>
    public class ListColumnViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public string Title { get; set; }
        public string FieldName { get; set; }
        public int Type { get; set; }
        public int DecimalDigitCount { get; set; }
        public bool IsMultiLanguage { get; set; }
        public bool IsUnique { get; set; }
        public bool IsUniquification { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public bool IsSystem { get; set; }
        public bool IsUnLimited { get; set; }
        public bool IsFilter { get; set; }
        public bool IsRequired { get; set; }
        public bool IsGrid { get; set; }
        public bool IsAutoGenerated { get; set; }
        public string AutoGenerateColumnName { get; set; }
        public string AutoGenerateRegEx { get; set; }
        public string DefaultValue { get; set; }
        public string DefaultInsertValue { get; set; }
        public string DefaultUpdateValue { get; set; }
        public bool IsStoredInDb { get; set; }
        public int SortOrder { get; set; }
        public Type ColumnDataType { get; set; }
        public string RowState { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdatedBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class ListRelationViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public int ListColumnId { get; set; }
        public int RelatedListId { get; set; }
        public string RelatedListTableName { get; set; }
    }

    /// <summary>
    /// The three flags are independent; nothing here makes change or delete imply read.
    /// </summary>
    public class ListPermissionModel
    {
        public bool AllowRead { get; set; }
        public bool AllowChange { get; set; }
        public bool AllowDelete { get; set; }
    }

    /// <summary>
    /// Ties ListPermissionModel's three flags to a list (ListId) and a role (RoleId); nothing here
    /// enforces one row per pair.
    /// </summary>
    public class ListPermissionViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public Guid RoleId { get; set; }
        public string RoleName { get; set; }
        public bool AllowRead { get; set; }
        public bool AllowChange { get; set; }
        public bool AllowDelete { get; set; }
        public Guid CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdateBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    /// <summary>
    /// Order is a plain int; nothing here keeps it unique within a list.
    /// </summary>
    public class ListWorkflowViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public Guid RoleId { get; set; }
        public string Title { get; set; }
        public bool IsEdit { get; set; }
        public int Order { get; set; }
        public Guid CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdateBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    /// <summary>
    /// SelectedValue is nullable, so an empty filter stays distinct from Guid.Empty; ForeignKey may
    /// be null.
    /// </summary>
    public class ListItemFilterColumn
    {
        public string FieldName { get; set; }
        public int ColumnId { get; set; }
        public string ColumnTitle { get; set; }
        public int Type { get; set; }
        public bool Lookup { get; set; }
        public ListRelationViewModel ForeignKey { get; set; }
        public Guid? SelectedValue { get; set; }
    }

    /// <summary>
    /// The constructor stores the column as given, null included, and starts PrimaryKeyValues
    /// empty. Both setters are private, so callers fill the list in place rather than replacing it.
    /// </summary>
    public class ListItemFilterColumnForeignKeyValuesViewModel
    {
        public ListItemFilterColumnForeignKeyValuesViewModel(ListItemFilterColumn column)
        {
            Column = column;
            PrimaryKeyValues = new List<SelectListItem>();
        }

        public ListItemFilterColumn Column { get; private set; }
        public List<SelectListItem> PrimaryKeyValues { get; private set; }
    }

    public class ListItemViewModel
    {
        public ListPermissionModel ListPermission { get; set; }
        public List<ListItemFilterColumn> ListItemFilterColumns { get; set; }
        public List<ColumnInfo> ColumnInfos { get; set; }
    }

    /// <summary>
    /// FieldValues starts as an empty NameValueCollection, but its setter is public, so unlike the
    /// edit model it can be replaced, null included. Several values added under one key come back
    /// from its indexer joined by commas.
    /// </summary>
    public class ListItemInsertViewModel
    {
        public ListItemInsertViewModel()
        {
            FieldValues = new NameValueCollection();
        }

        public List<ListColumnViewModel> ListColumns { get; set; }
        public List<ListRelationViewModel> ForeignKeys { get; set; }
        public ListPermissionModel ListPermission { get; set; }
        public NameValueCollection FieldValues { get; set; }
        public int ListItemVersionId { get; set; }
    }

    public class ListItemEditViewModel
    {
        public ListItemEditViewModel()
        {
            FieldValues = new NameValueCollection();
        }

        public int ListId { get; set; }
        public Guid ContentId { get; set; }
        public Guid SiteLanguageId { get; set; }
        public List<ListColumnViewModel> ListColumns { get; set; }
        public List<ListRelationViewModel> ForeignKeys { get; set; }
        public string Success { get; set; }
        /// <summary>
        /// Set only by the constructor, so it is never null; callers add to it.
        /// </summary>
        public NameValueCollection FieldValues { get; private set; }
        public ListItemTaskStatus ListItemTaskStatus { get; set; }
        public ListPermissionModel ListPermission { get; set; }
        public PageViewModel DetailPage { get; set; }
        public int ListItemVersionId { get; set; }
    }

    /// <summary>
    /// ContentId and TaskType are nullable, so their absence stays distinct from Guid.Empty or the
    /// enum's zero value.
    /// </summary>
    public class ListVersionSiteLanguageViewModel
    {
        public int SiteLanguageId { get; set; }
        public string SiteLanguageTitle { get; set; }
        public Guid SiteLanguageContentId { get; set; }
        public Guid? ContentId { get; set; }
        public string Title { get; set; }
        public TaskType? TaskType { get; set; }
        public ListItemTaskStatus ListItemTaskStatus { get; set; }
    }

    public class ListHistorySiteLanguageViewModel
    {
        public int Id { get; set; }
        public Guid ContentId { get; set; }
        public Guid SiteLanguageId { get; set; }
        public string BundleGuid { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class ContentViewModel
    {
        public Guid ContentId { get; set; }
        public string LiveBundleGuid { get; set; }
        public Guid? TaskId { get; set; }
    }

    public class TaskViewModel
    {
        public Guid Id { get; set; }
        public TaskType TaskType { get; set; }
    }

    /// <summary>
    /// TaskList is a non-generic IEnumerable of any element type; Total is set separately and need
    /// not equal the number of items in it.
    /// </summary>
    public class TaskListViewModel
    {
        public IEnumerable TaskList { get; set; }
        public int Total { get; set; }
    }

    public class ForeignKeyValueViewModel
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// TotalCount is set separately from Count and can exceed it, e.g. a 10-item page out of 95
    /// matches has Count 10 and TotalCount 95.
    /// </summary>
    public class PagedList<T> : List<T>
    {
        public int TotalCount { get; set; }
    }

    public class ModuleViewModel
    {
        public int Id { get; set; }
        public string Alias { get; set; }
    }

    /// <summary>
    /// Id and NullableId are separate properties; ParentPageId and ListId are nullable, so null
    /// stays distinct from 0.
    /// </summary>
    public class PageViewModel
    {
        public int Id { get; set; }
        public int? NullableId { get; set; }
        public int? ParentPageId { get; set; }
        public int SiteLanguageId { get; set; }
        public int? ListId { get; set; }
        public bool IsParametrized { get; set; }
        public string Title { get; set; }
        public string Slug { get; set; }
        public string FullPath { get; set; }
        public string Layout { get; set; }
        public bool HasChildren { get; set; }
        public int Order { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid UpdatedBy { get; set; }
    }

    public class PagePluginViewModel
    {
        public int Id { get; set; }
        public string PluginName { get; set; }
        public bool IsVisible { get; set; }
        public int Order { get; set; }
        public int? OutputCacheDuration { get; set; }
        public bool IsOutputCacheParametrized { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new instance can be added to without a null check.
        /// </summary>
        public List<PagePluginPropertyViewModel> PluginProperties { get; set; } = new List<PagePluginPropertyViewModel>();
    }

    /// <summary>
    /// Value, StringValue and BooleanValue are independent properties; nothing here keeps them
    /// consistent with Type.
    /// </summary>
    public class PagePluginPropertyViewModel
    {
        public int Id { get; set; }
        public int PagePluginId { get; set; }
        public string Key { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string StringValue { get; set; }
        public bool BooleanValue { get; set; }
    }

    public class PluginContainerViewModel
    {
        public string PluginName { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
    }

    /// <summary>
    /// zipPostFile holds an uploaded file and ZipFile holds raw bytes; the two are independent, and
    /// nothing here copies one into the other.
    /// </summary>
    public class PluginViewModel
    {
        public string PluginName { get; set; }
        public bool IsRecycle { get; set; }
        public HttpPostedFileBase zipPostFile { get; set; }
        public byte[] ZipFile { get; set; }
    }
}

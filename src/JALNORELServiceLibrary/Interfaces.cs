/*
 * Declares the contracts for the CMS services: lists, tasks, roles, users, sites, pages, settings,
 * modules, data sources and list workflows. Each contract is implemented by a class marked with
 * [Dependency] for that interface. Callers reach an implementation through ServiceHelper<T>.Use,
 * which resolves it from ComponentRegistry. Data crosses these boundaries as view models,
 * DataTables and NameValueCollections. The services also call one another: TaskManagerService gets
 * a list's workflow steps through IWorkflowManagerService, and the MVC routing gets pages and
 * languages through IPageManagerService and ISiteManagerService.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using Mcms.Sdk;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// List items are addressed by the list's int id, its content Guid and its site language.
    /// AddAndApproveListItem is the one member that takes a table name in place of a list id.
    /// </summary>
    public interface IListManagerService
    {
        ListViewModel GetListById(int listId);
        List<ListColumnViewModel> GetListColumnsByListId(int listId);
        List<ListRelationViewModel> GetListRelationByListId(int listId);
        List<ListPermissionViewModel> GetListPermissionByListId(int listId);
        InsertResult InsertListItem(int listId, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files);
        InsertResult AddAndApproveListItem(string tableName, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, Guid userId, HttpFileCollectionBase files);
        UpdateResult UpdateListItem(int listId, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files);
        UpdateResult ApproveListItem(ListViewModel list, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files);
        DataTable GetLastListItemVersionByListIdContentId(int listId, Guid? contentId);
        ContentViewModel GetContentById(Guid contentId);
        List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListId(int listId);
        List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListIdContentId(int listId, Guid contentId);
        UpdateResult UnPublishListItem(int listId, Guid contentId, Guid userId);
        UpdateResult DeleteListItem(int listId, Guid contentId, Guid userId);
        UpdateResult DeleteListItemSiteLanguage(int listId, Guid contentId, int siteLanguageId, Guid userId);
        UpdateResult RejectListItem(int listId, Guid contentId, Guid userId);
        List<ListHistorySiteLanguageViewModel> GetListItemHistory(int listId, Guid contentId);
        IEnumerable<ForeignKeyValueViewModel> GetForeignKeyValuesByListName(string tableName, string language);
        /// <summary>
        /// This count takes the language as a string, while the matching page query below takes an
        /// int siteLanguageId. Callers must pass each method the form it expects.
        /// </summary>
        int? GetListItemCountByListId(int listId, Dictionary<string, object> filters, int isLive, string language);
        DataTable GetListItemsByListIdFieldNames(int listId, Dictionary<string, object> filters, string orderBy, int startRow, int endRow, int isLive, int siteLanguageId);
        NameValueCollection GetListItemByListIdContentIdSitelanguageId(int listId, Guid contentId, Guid siteLanguageId);
        byte[] GetListItemFile(int listId, int listItemVersionId, int listItemColumnId);
        List<ListHistorySiteLanguageViewModel> GetListHistorySiteLanguagesByListIdBundleGuid(int listId, string bundleGuid);
        NameValueCollection GetListItemByListIdContentIdSitelanguageIdBundleGuid(int listId, Guid contentId, Guid siteLanguageId, string bundleGuid);
        List<ListViewModel> GetAllList();
        PagedList<ListViewModel> GetPagedListByFilter(string listName, string tableName, int page, int pageSize, Guid userId);
        ListViewModel ListUpdate(ListViewModel list);
        ListViewModel InsertList(ListViewModel list);
        ListPermissionViewModel InsertListPermission(ListPermissionViewModel permission);
        int UpdateListColumns(List<ListColumnViewModel> columns);
        ListPermissionViewModel UpdateListPermission(ListPermissionViewModel permission);
        int DeleteListPermission(int id);
        ListRelationViewModel UpdateListRelation(ListRelationViewModel relation);
        int DeleteListRelation(int id);
        ListRelationViewModel InsertListRelation(ListRelationViewModel relation);
    }

    public interface ITaskManagerService
    {
        /// <summary>
        /// In TaskManagerService, page is 1-based and a value below 1 counts as 1. A pageSize of 0
        /// or less returns every row. A null filter is not applied. language is a site-language
        /// slug that picks which title is shown for each item.
        /// </summary>
        TaskListViewModel GetTasksByCriteria(int page, int pageSize, Guid? userId, Guid? roleId, bool? isTerminated, int? taskType, string language);
        /// <summary>
        /// Uses the same filters as GetTasksByCriteria. It gives the Total that goes with that
        /// method's pages.
        /// </summary>
        int GetTaskCountByCriteria(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType);
        /// <summary>
        /// TaskManagerService returns NotInWorkflow when none of the user's roles is a step of the
        /// list. This check comes first, even when the item has an open task.
        /// </summary>
        ListItemTaskStatus GetListItemTaskStatusByListIdContentIdUserId(int listId, Guid? contentId, Guid userId);
        TaskViewModel GetTaskById(Guid taskId);
        /// <summary>
        /// TaskManagerService returns null when the item has no open task and the list has no
        /// workflow steps to open one at.
        /// </summary>
        TaskViewModel TakeOver(int listId, Guid contentId, Guid userId, TaskType taskType);
    }

    public interface IRoleManagerService
    {
        List<RoleViewModel> GetActiveRoles();
        /// <summary>
        /// The shown implementation also returns inactive roles.
        /// </summary>
        RoleViewModel GetRoleById(Guid roleId);
    }

    public interface IUserManagerService
    {
        /// <summary>
        /// text is matched as a substring of Title or UserName. A null text matches everyone who
        /// has the given IsActive value.
        /// </summary>
        List<UserViewModel> GetUserByCriteria(bool isActive, string text);
        List<UserRoleViewModel> GetUserRolesByUserId(Guid userId);
        IEnumerable<UserViewModel> GetAllUsers();
        /// <summary>
        /// Matches the user name case-insensitively and only among active users. When nothing
        /// matches, the account has Status false and a null User.
        /// </summary>
        AccountViewModel GetAccountByUserName(string userName);
        /// <summary>
        /// Expects the stored password hash, not the plain password. The hash is compared
        /// case-insensitively.
        /// </summary>
        AccountViewModel LogOn(string userName, string passwordHash);
    }

    public interface ISiteManagerService
    {
        /// <summary>
        /// Returns the latest UpdateDate of the Page table and of the SiteLanguage table.
        /// PageManagerService moves both forward when pages change.
        /// </summary>
        SiteMapLastUpdateViewModel GetSiteMapLastUpdate();
        /// <summary>
        /// Returns one active language, or null when none has that slug.
        /// </summary>
        SiteLanguageViewModel GetSiteLanguagesBySlug(string slug);
        List<SiteLanguageViewModel> GetActiveSiteLanguages();
        List<SiteViewModel> GetAllSites();
    }

    public interface IPageManagerService
    {
        /// <summary>
        /// Each returned page has its FullPath and HasChildren filled in. A null parentPageId
        /// returns the root pages.
        /// </summary>
        List<PageViewModel> GetChildPages(int? siteLanguageId, int? parentPageId, Guid userId);
        /// <summary>
        /// GetPageById gives the same result; the implementation forwards to this method.
        /// </summary>
        PageViewModel GetPageByPageId(int id);
        bool Update(PageViewModel page);
        PageViewModel Insert(PageViewModel page);
        /// <summary>
        /// Returns false without deleting anything when the page still has child pages.
        /// </summary>
        bool Delete(PageViewModel page);
        PageViewModel GetPageById(int pageId);
        PagePluginViewModel GetPagePluginById(int id);
        PagePluginViewModel UpdatePagePlugin(PagePluginViewModel pagePlugin);
        PagePluginPropertyViewModel GetPagePluginPropertyById(int id);
        PagePluginPropertyViewModel UpdatePagePluginProperty(PagePluginPropertyViewModel property);
        PagePluginPropertyViewModel InsertPagePluginProperty(PagePluginPropertyViewModel property);
    }

    public interface ISettingManagerService
    {
        /// <summary>
        /// Returns the lowest-Id Setting row, or null when the table is empty.
        /// </summary>
        SettingViewModel GetSettings();
        SettingViewModel InsertSetting(SettingViewModel setting);
        SettingViewModel UpdateSetting(SettingViewModel setting);
    }

    public interface IModuleManagerService
    {
        IEnumerable<ModuleViewModel> GetModuleByAlias(string alias);
        int DeleteModuleByAlias(string alias);
        int DeleteSiteModuleRole(int moduleId);
    }

    public interface IDataSourceManagerService
    {
        string GenerateSql(int key);
        IEnumerable<DataSourceViewModel> GetListByCriteria(Func<DataSourceViewModel, bool> predicate);
        List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId);
        IEnumerable<DataTypeViewModel> GetDataTypes();
        DataSourceParameterViewModel UpdateDataSourceParameter(DataSourceParameterViewModel parameter);
        int DeleteDataSourceParameter(int dataSourceId);
        DataSourceParameterViewModel InsertDataSourceParameter(DataSourceParameterViewModel parameter);
        List<DataSourceParameterViewModel> GetProcedureParameters(string procedureName);
        DataSourceViewModel GetDataSourceById(int id);
        DataSourceViewModel InsertDataSource(DataSourceViewModel dataSource);
        DataSourceViewModel UpdateDataSource(DataSourceViewModel dataSource);
        int DeleteDataSource(int id);
        MDataSourceResult GetDataSourceResult(DataSourceViewModel dataSource, NameValueCollection parameters);
        IEnumerable<string> GetProcedures();
    }

    public interface IWorkflowManagerService
    {
        ListWorkflowViewModel InsertListWorkflow(ListWorkflowViewModel workflow);
        /// <summary>
        /// TaskManagerService treats this list's order as the workflow order. The first element is
        /// the first step, and the next element is the step a task moves to.
        /// </summary>
        List<ListWorkflowViewModel> GetListWorkflowsByListId(int listId);
        ListWorkflowViewModel GetListWorkflowById(int id);
        ListWorkflowViewModel UpdateListWorkflow(ListWorkflowViewModel workflow);
        int DeleteListWorkflow(int id);
    }
}

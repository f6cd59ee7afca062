using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;

namespace JALNORELServiceLibrary
{
    public partial class ListManagerService
    {
        public InsertResult InsertListItem(int listId, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files)
        {
            throw new NotImplementedException();
        }

        public InsertResult AddAndApproveListItem(string tableName, Guid? contentId, Guid siteLanguageId, NameValueCollection fieldValues, Guid userId, HttpFileCollectionBase files)
        {
            throw new NotImplementedException();
        }

        public UpdateResult UpdateListItem(int listId, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files)
        {
            throw new NotImplementedException();
        }

        public UpdateResult ApproveListItem(ListViewModel list, Guid contentId, Guid siteLanguageId, NameValueCollection fieldValues, UserViewModel user, HttpFileCollectionBase files)
        {
            throw new NotImplementedException();
        }

        public DataTable GetLastListItemVersionByListIdContentId(int listId, Guid? contentId)
        {
            throw new NotImplementedException();
        }

        public ContentViewModel GetContentById(Guid contentId)
        {
            throw new NotImplementedException();
        }

        public List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListId(int listId)
        {
            throw new NotImplementedException();
        }

        public List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListIdContentId(int listId, Guid contentId)
        {
            throw new NotImplementedException();
        }

        public UpdateResult UnPublishListItem(int listId, Guid contentId, Guid userId)
        {
            throw new NotImplementedException();
        }

        public UpdateResult DeleteListItem(int listId, Guid contentId, Guid userId)
        {
            throw new NotImplementedException();
        }

        public UpdateResult DeleteListItemSiteLanguage(int listId, Guid contentId, int siteLanguageId, Guid userId)
        {
            throw new NotImplementedException();
        }

        public UpdateResult RejectListItem(int listId, Guid contentId, Guid userId)
        {
            throw new NotImplementedException();
        }

        public List<ListHistorySiteLanguageViewModel> GetListItemHistory(int listId, Guid contentId)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ForeignKeyValueViewModel> GetForeignKeyValuesByListName(string tableName, string language)
        {
            throw new NotImplementedException();
        }

        public int? GetListItemCountByListId(int listId, Dictionary<string, object> filters, int isLive, string language)
        {
            throw new NotImplementedException();
        }

        public DataTable GetListItemsByListIdFieldNames(int listId, Dictionary<string, object> filters, string orderBy, int startRow, int endRow, int isLive, int siteLanguageId)
        {
            throw new NotImplementedException();
        }

        public NameValueCollection GetListItemByListIdContentIdSitelanguageId(int listId, Guid contentId, Guid siteLanguageId)
        {
            throw new NotImplementedException();
        }

        public byte[] GetListItemFile(int listId, int listItemVersionId, int listItemColumnId)
        {
            throw new NotImplementedException();
        }

        public List<ListHistorySiteLanguageViewModel> GetListHistorySiteLanguagesByListIdBundleGuid(int listId, string bundleGuid)
        {
            throw new NotImplementedException();
        }

        public NameValueCollection GetListItemByListIdContentIdSitelanguageIdBundleGuid(int listId, Guid contentId, Guid siteLanguageId, string bundleGuid)
        {
            throw new NotImplementedException();
        }
    }
}

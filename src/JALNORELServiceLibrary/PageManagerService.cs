/*
 * Reads and writes Page rows and their plugins and plugin properties. Each page read goes through
 * AllPages. AllPages loads every page of one language (or of all languages) and builds each page's
 * FullPath by walking ParentPageId links up to a root, with the language slug in front.
 * GetChildPages filters that set by parent, and PageRegistration uses it to map one route per
 * page. Insert and Update stamp CreateDate and UpdateDate after the write. Delete refuses a page
 * with children and removes rows from the bottom up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Runtime.Dependency;

namespace JALNORELServiceLibrary
{
    [Dependency(typeof(IPageManagerService), ComponentLifeStyle.Singleton)]
    public class PageManagerService : IPageManagerService
    {
        /// <summary>
        /// HasChildren comes from a subquery, and PageRegistration uses it to decide whether to
        /// recurse. The trailing space lets a WHERE clause be appended directly.
        /// </summary>
        private const string PageColumns = "SELECT p.*, (SELECT COUNT(*) FROM Page c WHERE c.ParentPageId = p.Id) > 0 AS HasChildren FROM Page p ";

        /// <summary>The pages under the parent (the root pages when it is null), each with its full path: /language/slug/…</summary>
        public List<PageViewModel> GetChildPages(int? siteLanguageId, int? parentPageId, Guid userId)
        {
            // Loads every page of the language before filtering, so each child's path can be built
            // from ancestors that are not themselves in the result.
            return AllPages(siteLanguageId).Where(p => p.ParentPageId == parentPageId).ToList();
        }

        private static List<PageViewModel> AllPages(int? siteLanguageId)
        {
            // The "@p0 IS NULL" test lets a null siteLanguageId load every language. Ordering by
            // Order, then Id, decides the order of siblings in GetChildPages.
            var pages = Database.Query<PageViewModel>(PageColumns + "WHERE (@p0 IS NULL OR p.SiteLanguageId = @p0) ORDER BY p.[Order], p.Id", siteLanguageId);
            var languages = Database.Query<SiteLanguageViewModel>("SELECT Id, Slug FROM SiteLanguage").ToDictionary(l => l.Id, l => l.Slug);
            var byId = pages.ToDictionary(p => p.Id);
            foreach (var page in pages)
            {
                var path = new List<string>();
                // Walks from the page up through its parents, putting each segment first. The walk
                // stops at a null ParentPageId or at a parent outside the loaded set. For example,
                // page 2 (slug "team") with parent page 1 (slug "about", a root) gives ["about",
                // "team"].
                for (var p = page; p != null; p = p.ParentPageId.HasValue && byId.ContainsKey(p.ParentPageId.Value) ? byId[p.ParentPageId.Value] : null)
                    path.Insert(0, string.IsNullOrEmpty(p.Slug) ? p.Id.ToString() : p.Slug);
                string language;
                // With language slug "en", the example path becomes "/en/about/team". When the
                // language id has no SiteLanguage row, the language segment is left out, giving
                // "/about/team".
                page.FullPath = "/" + (languages.TryGetValue(page.SiteLanguageId, out language) ? language + "/" : "") + string.Join("/", path);
            }
            return pages;
        }

        public PageViewModel GetPageByPageId(int id)
        {
            var page = Database.Single<PageViewModel>(PageColumns + "WHERE p.Id = @p0", id);
            // The single-row read only checks that the page exists. The page is then taken from
            // AllPages of its own language so that it gets its FullPath. First cannot fail,
            // because the page belongs to that language's set.
            return page == null ? null : AllPages(page.SiteLanguageId).First(p => p.Id == id);
        }

        public PageViewModel GetPageById(int pageId)
        {
            return GetPageByPageId(pageId);
        }

        public bool Update(PageViewModel page)
        {
            // Returns true only when exactly one row was updated. UpdateDate is stamped in a
            // separate statement that runs either way.
            var updated = Database.Update("Page", page) == 1;
            Database.Execute("UPDATE Page SET UpdateDate = @p0 WHERE Id = @p1", DateTime.Now, page.Id);
            return updated;
        }

        public PageViewModel Insert(PageViewModel page)
        {
            // Database.Insert returns the new Id. Both dates are then set from the same @p0 value,
            // so they are equal.
            page.Id = Database.Insert("Page", page);
            Database.Execute("UPDATE Page SET CreateDate = @p0, UpdateDate = @p0 WHERE Id = @p1", DateTime.Now, page.Id);
            // Reads the page back so the caller gets its FullPath and HasChildren.
            return GetPageByPageId(page.Id);
        }

        /// <summary>Deletes a page that has no child pages, with its plugins.</summary>
        public bool Delete(PageViewModel page)
        {
            if (Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM Page WHERE ParentPageId = @p0", page.Id)) > 0)
                return false;
            // Properties are found through their PagePlugin rows, so this delete must run before
            // the plugins are deleted.
            Database.Execute("DELETE FROM PagePluginProperty WHERE PagePluginId IN (SELECT Id FROM PagePlugin WHERE PageId = @p0)", page.Id);
            Database.Execute("DELETE FROM PagePlugin WHERE PageId = @p0", page.Id);
            // Touching the language's UpdateDate makes GetSiteMapLastUpdate move forward even
            // though the deleted page's own UpdateDate disappears with it.
            Database.Execute("UPDATE SiteLanguage SET UpdateDate = @p0 WHERE Id = @p1", DateTime.Now, page.SiteLanguageId);
            return Database.Execute("DELETE FROM Page WHERE Id = @p0", page.Id) == 1;
        }

        public PagePluginViewModel GetPagePluginById(int id)
        {
            var pagePlugin = Database.Single<PagePluginViewModel>("SELECT * FROM PagePlugin WHERE Id = @p0", id);
            // Returns null for an unknown id. PluginProperties is only loaded when the plugin
            // exists.
            if (pagePlugin != null)
                pagePlugin.PluginProperties = Database.Query<PagePluginPropertyViewModel>("SELECT * FROM PagePluginProperty WHERE PagePluginId = @p0", id);
            return pagePlugin;
        }

        public PagePluginViewModel UpdatePagePlugin(PagePluginViewModel pagePlugin)
        {
            Database.Update("PagePlugin", pagePlugin);
            // Reads the plugin back so the caller also gets its current properties.
            return GetPagePluginById(pagePlugin.Id);
        }

        public PagePluginPropertyViewModel GetPagePluginPropertyById(int id)
        {
            return Database.Single<PagePluginPropertyViewModel>("SELECT * FROM PagePluginProperty WHERE Id = @p0", id);
        }

        public PagePluginPropertyViewModel UpdatePagePluginProperty(PagePluginPropertyViewModel property)
        {
            Database.Update("PagePluginProperty", property);
            // Returns the argument as given, not a fresh read.
            return property;
        }

        public PagePluginPropertyViewModel InsertPagePluginProperty(PagePluginPropertyViewModel property)
        {
            property.Id = Database.Insert("PagePluginProperty", property);
            return property;
        }
    }
}

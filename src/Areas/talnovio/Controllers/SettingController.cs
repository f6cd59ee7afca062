/*
 * Shows and saves the single site-wide settings record, covering caching, mail, proxy,
 * authentication, YouTube and defaults. GET loads that record and fills the drop-down lists in
 * ViewBag. POST copies the posted fields onto the stored record, or onto a new one, and then
 * inserts or updates it.
 */
namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Web.Mvc;

    using Jalnorel.UI.Framework.Authorization;
    using Jalnorel.UI.Framework.Helper;

    using JALNORELServiceLibrary;

    using JALNOREL.Common.Models.ViewModels;

    using JALNOREL.talnovio.Controllers;

    [Secure]
    public class SettingController : BaseController
    {

        /// <summary>
        /// Fills the user, active-language and storage drop-downs. User items show Slug and
        /// language items show Title, each using the Id as the value.
        /// </summary>
        public ActionResult index()
        {
            var setting = ServiceHelper<ISettingManagerService>.Use(s => s.GetSettings());


            List<SelectListItem> storageOptions = new List<SelectListItem>()
                                               {
                                                   new SelectListItem() { Value="1",Text = "DataBase"},
                                                   new SelectListItem() { Value="2",Text = "File System"},
                                               };


            ViewBag.Users = ServiceHelper<IUserManagerService>.Use(s => s.GetAllUsers()).Select(p => new SelectListItem() { Text = p.Slug, Value = p.Id.ToString() }).ToList();
            ViewBag.Languages =ServiceHelper<ISiteManagerService>.Use(s=>s.GetActiveSiteLanguages()).Select(p => new SelectListItem() { Text = p.Title, Value = p.Id.ToString(CultureInfo.InvariantCulture)}).ToList();
            ViewBag.StorageOptions = storageOptions;

            return View(setting);

        }

        [HttpPost]
        public ActionResult index(SettingViewModel model)
        {
            // Starts from the stored record so that fields the form does not post, or posts
            // conditionally, keep their saved values.
            var setting = ServiceHelper<ISettingManagerService>.Use(s => s.GetSettings()) ?? new SettingViewModel();
            var id = setting.Id;
            
            setting.DataCacheOption = model.DataCacheOption;
            setting.DataCacheDuration = model.DataCacheDuration;
            
            
            setting.MemCachedServer = model.MemCachedServer;
            setting.MemcachedPoolName = model.MemcachedPoolName;
            setting.MemcachedServerPort = model.MemcachedServerPort;
            
            
            setting.IsMailServerAuthenticated = model.IsMailServerAuthenticated;
            // Mail credentials are replaced only when authentication is on. When it is off, the
            // previously stored user name and password stay.
            if (model.IsMailServerAuthenticated != null && (bool) model.IsMailServerAuthenticated)
            {
                setting.MailServerUserName = model.MailServerUserName;
                setting.MailServerPassword = model.MailServerPassword;
            }
            setting.MailServer = model.MailServer;
            setting.MailServerPort = model.MailServerPort;


            // Proxy address and credentials change only while the proxy is enabled, but the
            // enabled flag itself is always saved below.
            if (model.IsProxyEnabled != null && (bool)model.IsProxyEnabled)
            {
                setting.ProxyServer = model.ProxyServer;
                setting.ProxyServerPort = model.ProxyServerPort;
                setting.IsProxyServerAuthenticated = model.IsProxyServerAuthenticated;
                if(model.IsProxyServerAuthenticated!=null)
                if((bool)model.IsProxyServerAuthenticated)
                {
                    setting.ProxyUserName = model.ProxyUserName;
                    setting.ProxyPassword = model.ProxyPassword;
                }
            }
            setting.IsProxyEnabled = model.IsProxyEnabled;

            setting.UserAuthenticationOption = model.UserAuthenticationOption;

            // LDAP connection fields are copied for every authentication option except 1. With
            // option 1, the stored LDAP values are kept.
            if (!setting.UserAuthenticationOption.Equals(1))
            {
                setting.LdapServer = model.LdapServer;
                setting.LdapServerPort = model.LdapServerPort;
                setting.LdapServerUserName = model.LdapServerUserName;
                setting.LdapServerPassword = model.LdapServerPassword;
            }

            setting.UpdateDate = System.DateTime.Now;
            setting.UpdatedBy = UserId;
            setting.ManagementLogoUrl = model.ManagementLogoUrl;
            setting.SaveTheDataInPlace = model.SaveTheDataInPlace;
            
            setting.IsXsltActive = model.IsXsltActive;

            setting.YouTubeApplicationName = model.YouTubeApplicationName;
            setting.YouTubeDeveloperKey = model.YouTubeDeveloperKey;
            setting.YouTubeUserName = model.YouTubeUserName;
            setting.YouTubePassword = model.YouTubePassword;
            
            setting.GuestUserId = model.GuestUserId;
            setting.DefaultSiteLanguageId = model.DefaultSiteLanguageId;
            
            // Fetches the settings again to choose between insert and update. When no record
            // exists, setting is the new model created above.
            if (ServiceHelper<ISettingManagerService>.Use(s => s.GetSettings()) == null)
            {

                setting = ServiceHelper<ISettingManagerService>.Use(s => s.InsertSetting(setting));
            }
            else
            {
                // Restores the Id read at the start before updating, so the update targets the
                // stored record.
                setting.Id = id;
                setting = ServiceHelper<ISettingManagerService>.Use(s => s.UpdateSetting(setting));
            }

            return RedirectToAction("Index");
        }
    }
}

/*
 * Builds the site's settings from the settings service, the site service and appSettings. It
 * caches them in HttpContext.Items so a request loads them once; with no current request, each
 * read of Current loads them again. The stored authentication option picks local, LDAP or both,
 * and LDAP server details are copied only when it is not local. A culture key constant and a
 * null-or-empty string test sit alongside.
 */
using System.Configuration;
using System.Linq;
using System.Web;
using JALNORELServiceLibrary;

namespace JALNOREL.Common
{
    /// <summary>
    /// The site's settings: read from the saved settings row, kept for one request.
    /// </summary>
    public class SettingContext
    {
        private const string ItemKey = "SettingContext";

        public string DefaultLanguage { get; private set; }
        public int DefaultSiteLanguageId { get; private set; }
        public string RequestPatterns { get; private set; }
        public UserManagementSetting UserManagement { get; private set; }

        public static SettingContext Current
        {
            get
            {
                var context = HttpContext.Current;
                // Items lasts for one request, so a settings change is picked up on the next
                // request.
                var current = context == null ? null : context.Items[ItemKey] as SettingContext;
                if (current == null)
                {
                    current = Load();
                    if (context != null)
                        context.Items[ItemKey] = current;
                }
                return current;
            }
        }

        private static SettingContext Load()
        {
            var setting = ServiceHelper<ISettingManagerService>.Use(s => s.GetSettings());
            var current = new SettingContext
            {
                RequestPatterns = ConfigurationManager.AppSettings["RequestPatterns"],
                UserManagement = new UserManagementSetting { Type = "local" }
            };
            // With no saved row the context keeps its defaults: local authentication, language id
            // 0 and a null DefaultLanguage.
            if (setting == null)
                return current;

            current.DefaultSiteLanguageId = setting.DefaultSiteLanguageId;
            // Only active languages are searched; if the default one is inactive or missing,
            // DefaultLanguage is null while the id is kept.
            var language = ServiceHelper<ISiteManagerService>.Use(s => s.GetActiveSiteLanguages()).FirstOrDefault(l => l.Id == setting.DefaultSiteLanguageId);
            current.DefaultLanguage = language == null ? null : language.Slug;
            // Option 2 gives "ldap" and 3 gives "both"; any other value, e.g. 1 or 0, gives
            // "local".
            current.UserManagement.Type = setting.UserAuthenticationOption == 2 ? "ldap" : setting.UserAuthenticationOption == 3 ? "both" : "local";
            // Ldap stays null for local authentication, so readers must check Type first.
            if (current.UserManagement.Type != "local")
            {
                current.UserManagement.Ldap = new LdapSetting
                {
                    Server = setting.LdapServer,
                    Port = setting.LdapServerPort,
                    Username = setting.LdapServerUserName,
                    Password = setting.LdapServerPassword
                };
            }
            return current;
        }
    }

    public class UserManagementSetting
    {
        public string Type { get; set; }
        public LdapSetting Ldap { get; set; }
    }

    public class LdapSetting
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public static class Settings
    {
        public const string CultureKey = "Culture";
    }

    public static class StringExtensions
    {
        public static bool HasValue(this string s)
        {
            // Whitespace counts as a value: " " returns true, and only null and "" return false.
            return !string.IsNullOrEmpty(s);
        }
    }
}

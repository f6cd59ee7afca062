/*
 * Provides the user, role, site-language and setting services. Each is a field-less singleton that
 * queries Database directly. A user is read with its ContentId as Id, and that Id is what UserRole
 * rows and Task.AssignedTo refer to. Logon and account lookup share Account, which attaches the
 * user's active roles. SiteManagerService reports the latest UpdateDate values that
 * PageManagerService writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Runtime.Dependency;

namespace JALNORELServiceLibrary
{
    [Dependency(typeof(IUserManagerService), ComponentLifeStyle.Singleton)]
    public class UserManagerService : IUserManagerService
    {
        /// <summary>
        /// ContentId is exposed as Id. The Task query joins users on that same ContentId.
        /// </summary>
        private const string UserColumns = "SELECT ContentId AS Id, Title, Slug, UserName, IsLDAPUser FROM [User] ";

        public List<UserViewModel> GetUserByCriteria(bool isActive, string text)
        {
            // The text is wrapped in wildcards, so "ann" becomes "%ann%".
            return Database.Query<UserViewModel>(UserColumns + "WHERE IsActive = @p0 AND (Title LIKE @p1 OR UserName LIKE @p1) ORDER BY Title",
                isActive, "%" + (text ?? string.Empty) + "%");
        }

        public List<UserRoleViewModel> GetUserRolesByUserId(Guid userId)
        {
            // Drops roles that are inactive, while TaskManagerService.RolesOf keeps them.
            return Database.Query<UserRoleViewModel>(
                "SELECT ur.RoleId, r.Slug AS RoleSlug FROM UserRole ur JOIN Role r ON r.Id = ur.RoleId WHERE ur.UserId = @p0 AND r.IsActive = 1",
                userId);
        }

        public IEnumerable<UserViewModel> GetAllUsers()
        {
            return Database.Query<UserViewModel>(UserColumns + "ORDER BY Slug");
        }

        public AccountViewModel GetAccountByUserName(string userName)
        {
            // COLLATE NOCASE makes the user name comparison ignore case. Inactive users are never
            // found.
            var user = Database.Single<UserViewModel>(UserColumns + "WHERE UserName = @p0 COLLATE NOCASE AND IsActive = 1", userName);
            return Account(user);
        }

        public AccountViewModel LogOn(string userName, string passwordHash)
        {
            // The hash is also compared ignoring case, so a hex hash in upper or lower case
            // matches the same stored value.
            var user = Database.Single<UserViewModel>(UserColumns + "WHERE UserName = @p0 COLLATE NOCASE AND Password = @p1 COLLATE NOCASE AND IsActive = 1",
                userName, passwordHash);
            return Account(user);
        }

        private AccountViewModel Account(UserViewModel user)
        {
            // Status is true exactly when a user was found. Roles are only loaded for a found user
            // and stay null otherwise.
            return new AccountViewModel
            {
                User = user,
                Status = user != null,
                UserRoleSites = user == null ? null : GetUserRolesByUserId(user.Id)
            };
        }
    }

    [Dependency(typeof(IRoleManagerService), ComponentLifeStyle.Singleton)]
    public class RoleManagerService : IRoleManagerService
    {
        public List<RoleViewModel> GetActiveRoles()
        {
            return Database.Query<RoleViewModel>("SELECT Id, Title, Slug FROM Role WHERE IsActive = 1 ORDER BY Title");
        }

        public RoleViewModel GetRoleById(Guid roleId)
        {
            // Has no IsActive filter, unlike GetActiveRoles.
            return Database.Single<RoleViewModel>("SELECT Id, Title, Slug FROM Role WHERE Id = @p0", roleId);
        }
    }

    [Dependency(typeof(ISiteManagerService), ComponentLifeStyle.Singleton)]
    public class SiteManagerService : ISiteManagerService
    {
        private const string LanguageColumns = "SELECT Id, ContentId, Title, Slug FROM SiteLanguage ";

        public SiteMapLastUpdateViewModel GetSiteMapLastUpdate()
        {
            return new SiteMapLastUpdateViewModel
            {
                PageLastUpdateDate = LastUpdate("Page"),
                SiteLanguageLastUpdateDate = LastUpdate("SiteLanguage")
            };
        }

        private static DateTime LastUpdate(string table)
        {
            // The table name is joined into the SQL. Only the two fixed names above are ever
            // passed.
            return (DateTime)Database.FromDb(Database.Scalar("SELECT MAX(UpdateDate) FROM [" + table + "]"), typeof(DateTime));
        }

        public SiteLanguageViewModel GetSiteLanguagesBySlug(string slug)
        {
            // Matches the slug exactly and among active languages only.
            return Database.Single<SiteLanguageViewModel>(LanguageColumns + "WHERE Slug = @p0 AND IsActive = 1", slug);
        }

        public List<SiteLanguageViewModel> GetActiveSiteLanguages()
        {
            return Database.Query<SiteLanguageViewModel>(LanguageColumns + "WHERE IsActive = 1 ORDER BY Id");
        }

        public List<SiteViewModel> GetAllSites()
        {
            // Only the Id column is filled.
            return Database.Query<SiteViewModel>("SELECT Id FROM Site ORDER BY Id");
        }
    }

    [Dependency(typeof(ISettingManagerService), ComponentLifeStyle.Singleton)]
    public class SettingManagerService : ISettingManagerService
    {
        public SettingViewModel GetSettings()
        {
            // "ORDER BY Id LIMIT 1" makes the lowest-Id row the settings even if the table holds
            // several.
            return Database.Single<SettingViewModel>("SELECT * FROM Setting ORDER BY Id LIMIT 1");
        }

        public SettingViewModel InsertSetting(SettingViewModel setting)
        {
            // Stores the Id returned by Insert on the same object and returns that object.
            setting.Id = Database.Insert("Setting", setting);
            return setting;
        }

        public SettingViewModel UpdateSetting(SettingViewModel setting)
        {
            Database.Update("Setting", setting);
            return setting;
        }
    }
}

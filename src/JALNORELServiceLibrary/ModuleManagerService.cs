/*
 * Looks up and deletes Module rows by alias, and clears a module's SiteModuleRole rows. Every call
 * is one parameterized statement run through the static Database helper.
 */
using System.Collections.Generic;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Runtime.Dependency;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// The class keeps no fields, so one shared instance can serve every caller.
    /// </summary>
    [Dependency(typeof(IModuleManagerService), ComponentLifeStyle.Singleton)]
    public class ModuleManagerService : IModuleManagerService
    {
        public IEnumerable<ModuleViewModel> GetModuleByAlias(string alias)
        {
            return Database.Query<ModuleViewModel>("SELECT Id, Alias FROM Module WHERE Alias = @p0", alias);
        }

        public int DeleteModuleByAlias(string alias)
        {
            return Database.Execute("DELETE FROM Module WHERE Alias = @p0", alias);
        }

        /// <summary>Removes the module's site and role rows; answers 1 when done.</summary>
        public int DeleteSiteModuleRole(int moduleId)
        {
            Database.Execute("DELETE FROM SiteModuleRole WHERE ModuleId = @p0", moduleId);
            return 1;
        }
    }
}

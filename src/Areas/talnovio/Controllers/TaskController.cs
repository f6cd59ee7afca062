/*
 * Backs the task screens of the talnovio area: Index fills role and user dropdowns and the
 * incoming selection into ViewBag, and the view's grid then calls Index_Read, which turns that
 * selection or the grid's own filters into a paged query to the task service. TaskListSummary
 * renders a partial with open-task counts for the current user, for the user's roles and for all
 * users. The current user and role come from the base controller's UserId, RoleId and Roles.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using JALNOREL.Common;
using JALNOREL.Common.Models;
using Jalnorel.UI.Framework.Authorization;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.talnovio.Controllers;
using JALNORELServiceLibrary;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Jalnorel.UI.Framework.Helper;


namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    [Secure]
    public class TaskController : BaseController
    {

        /// <summary>
        /// Sayfa, task controller'ın 
        /// index alanı......
        /// </summary>
        public ActionResult Index(string userId, string roleId, string displayAll)
        {
            ViewBag.SelectedUserId = userId;
            ViewBag.SelectedRoleId = roleId;
            ViewBag.DisplayAll = displayAll.HasValue();

            var roles = ServiceHelper<IRoleManagerService>.Use(s => s.GetActiveRoles());
            // An empty entry with Guid.Empty is put first so the role dropdown can show no role.
            roles.Insert(0, new RoleViewModel { Title = string.Empty, Id = Guid.Empty });

            // Selection follows the base controller's RoleId, not the roleId argument.
            ViewBag.Roles = roles.Select(x => new SelectListItem
            {
                Text = x.Title,
                Value = x.Id.ToString(),
                Selected = RoleId == x.Id
            }).ToList();

            ViewBag.RoleId = RoleId.ToString();
            ViewBag.UserId = UserId.ToString();

            var users = ServiceHelper<IUserManagerService>.Use(s => s.GetUserByCriteria(true, string.Empty));
            // Same empty first entry as for roles, so no user can be chosen.
            users.Insert(0, new UserViewModel { Title = string.Empty, Id = Guid.Empty });

            ViewBag.Users = users.Select(x => new SelectListItem
            {
                Text = x.Title,
                Value = x.Id.ToString(),
            }).ToList();

            return View();
        }


        /// <summary>
        /// task grid'in datasource'de
        /// </summary>
        public ActionResult Index_Read([DataSourceRequest] DataSourceRequest request, string selectedUserId, string selectedRoleId, bool displayAll)
        {
            Guid? userId;
            Guid? roleId;
            bool? isTerminated;
            int? taskType;

            // With no grid filters, the arguments from Index decide the query and only open tasks
            // are listed.
            if (request.Filters.Count == 0)
            {
                // When displayAll is false, userId is the parsed selectedUserId, or null when none
                // was passed.
                userId = displayAll ? null : selectedRoleId == null || selectedUserId != null ? selectedUserId != null ? Guid.Parse(selectedUserId) : (Guid?)null : (Guid?)null;
                // When displayAll is false, a given selectedRoleId is parsed; with neither id
                // given the base RoleId is used; with only selectedUserId given, e.g. a user
                // picked alone, roleId is null so tasks are filtered by user only.
                roleId = displayAll ? null : selectedUserId == null || selectedRoleId != null ? selectedRoleId == null ? (RoleId == Guid.Empty) ? (Guid?)Guid.Empty : RoleId : Guid.Parse(selectedRoleId) : (Guid?)null;
                isTerminated = false;
                taskType = null;
            }
            else
            {
                // A filter value of "0" means no filter; any other value must parse as a Guid.
                userId = KendoHelper.GetFilterValue(request.Filters, "UserId") == "0" ? (Guid?)null : Guid.Parse(KendoHelper.GetFilterValue(request.Filters, "UserId"));
                roleId = KendoHelper.GetFilterValue(request.Filters, "RoleId") == "0" ? (Guid?)null : Guid.Parse(KendoHelper.GetFilterValue(request.Filters, "RoleId"));
                // "1" selects terminated tasks, any other non-empty value open ones, and empty
                // means both.
                isTerminated = !string.IsNullOrEmpty(KendoHelper.GetFilterValue(request.Filters, "IsTerminated")) ? KendoHelper.GetFilterValue(request.Filters, "IsTerminated") == "1" : (bool?)null;
                taskType = !string.IsNullOrEmpty(KendoHelper.GetFilterValue(request.Filters, "TaskType")) ? (byte?)Convert.ToInt32(KendoHelper.GetFilterValue(request.Filters, "TaskType")) : (byte?)null;
            }

            var defaultLanguage = SettingContext.Current.DefaultLanguage;
            // Page and page size are passed through, so paging is done by the service, and Total
            // gives the grid the full count.
            var model = ServiceHelper<ITaskManagerService>.Use(s => s.GetTasksByCriteria(request.Page, request.PageSize, userId, roleId, isTerminated, taskType, defaultLanguage));
            var result = new DataSourceResult { Data = model.TaskList, Total = model.Total };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        public ActionResult TaskListSummary()
        {
            ViewBag.UserId = UserId;
            ViewBag.RoleId = RoleId;
            // Passing false as the third argument counts only tasks that are not terminated, as in
            // the other counts here.
            ViewBag.UserTaskCount = ServiceHelper<ITaskManagerService>.Use(s => s.GetTaskCountByCriteria(UserId, null, false, null));

            int roleTaskTotalCount = 0;
            // One service call per role; the per-role counts are added together.
            foreach (var userRole in Roles)
            {
                roleTaskTotalCount += ServiceHelper<ITaskManagerService>.Use(s => s.GetTaskCountByCriteria(null, userRole.RoleId, false, null));
            }

            ViewBag.UserRoleCount = roleTaskTotalCount;
            ViewBag.TotalTaskCount = ServiceHelper<ITaskManagerService>.Use(s => s.GetTaskCountByCriteria(null, null, false, null));

            return PartialView();
        }
    }
}

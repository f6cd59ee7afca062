/*
 * Runs the workflow of list items. A list's steps are the ListWorkflowViewModels that
 * IWorkflowManagerService returns in order, and each step names a role. OpenTask takes the newest
 * non-terminated Task row of a content item as that item's task. The internal helpers
 * OpenAtFirstStep, MoveToNextStep and Reject move that row between steps through MoveTo or direct
 * updates. The public methods tell a user where they stand on an item, let a user take over an
 * item's task, and page and count tasks through the shared Criteria clause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALNOREL.Common.Models.Enumeration;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Runtime.Dependency;

namespace JALNORELServiceLibrary
{
    /// <summary>A row of the Task table.</summary>
    public class TaskRecord
    {
        public Guid Id { get; set; }
        public int ListId { get; set; }
        public Guid ContentId { get; set; }
        /// <summary>
        /// Set from Content.LiveBundleGuid when the task is opened or refreshed. GetTasksByCriteria
        /// uses it to find the item's title in the list's History table.
        /// </summary>
        public string BundleGuid { get; set; }
        /// <summary>
        /// Matched against the Ids of the list's steps. When this is null or not among them,
        /// MoveToNextStep returns false.
        /// </summary>
        public int? ListWorkflowId { get; set; }
        public Guid RoleId { get; set; }
        /// <summary>
        /// Null means no user holds the task. Any other value makes the item LockedByOtherUser for
        /// every other user.
        /// </summary>
        public Guid? AssignedTo { get; set; }
        public TaskType TaskType { get; set; }
        public bool IsRejected { get; set; }
        /// <summary>
        /// Reject assigns the task back to this user.
        /// </summary>
        public Guid? CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// The list items' workflow: a list's steps (ListWorkflow rows, in their order) are roles; an item's open task stands at one step.
    /// </summary>
    [Dependency(typeof(ITaskManagerService), ComponentLifeStyle.Singleton)]
    public class TaskManagerService : ITaskManagerService
    {
        internal static List<Guid> RolesOf(Guid userId)
        {
            // Reads every role row of the user with no IsActive filter, unlike
            // UserManagerService.GetUserRolesByUserId.
            return Database.Query<UserRoleViewModel>("SELECT RoleId FROM UserRole WHERE UserId = @p0", userId).Select(r => r.RoleId).ToList();
        }

        internal static List<ListWorkflowViewModel> Steps(int listId)
        {
            return ServiceHelper<IWorkflowManagerService>.Use(s => s.GetListWorkflowsByListId(listId));
        }

        internal static TaskRecord OpenTask(Guid contentId)
        {
            // Returns the newest non-terminated task, or null when the item has none.
            return Database.Single<TaskRecord>("SELECT * FROM Task WHERE ContentId = @p0 AND IsTerminated = 0 ORDER BY CreateDate DESC", contentId);
        }

        private static void MoveTo(TaskRecord task, ListWorkflowViewModel step, Guid? assignedTo, bool rejected)
        {
            // Writes the step's Id and its RoleId together, so the task's role always matches its
            // step.
            Database.Execute("UPDATE Task SET ListWorkflowId = @p0, RoleId = @p1, AssignedTo = @p2, IsRejected = @p3, UpdateDate = @p4 WHERE Id = @p5",
                step.Id, step.RoleId, assignedTo, rejected, DateTime.Now, task.Id);
        }

        /// <summary>Opens the item's task at the list's first step, or points its open task at the item's current version.</summary>
        internal static TaskRecord OpenAtFirstStep(int listId, Guid contentId, Guid userId, Guid? assignedTo = null, TaskType taskType = TaskType.ListItem)
        {
            // The "as string" cast yields null when there is no Content row or the value is not a
            // string.
            var bundle = Database.Scalar("SELECT LiveBundleGuid FROM Content WHERE ContentId = @p0", contentId) as string;
            var task = OpenTask(contentId);
            var first = Steps(listId).FirstOrDefault();
            // An existing open task keeps its step and assignee. Only its bundle and its rejected
            // flag are refreshed.
            if (task != null)
                Database.Execute("UPDATE Task SET BundleGuid = @p0, IsRejected = 0, UpdateDate = @p1 WHERE Id = @p2", bundle, DateTime.Now, task.Id);
            else if (first != null)
            {
                task = new TaskRecord { Id = Guid.NewGuid(), ListId = listId, ContentId = contentId, BundleGuid = bundle, ListWorkflowId = first.Id, RoleId = first.RoleId, AssignedTo = assignedTo, TaskType = taskType, CreatedBy = userId, CreateDate = DateTime.Now };
                Database.Insert("Task", task, "none");
                // Links the content row to its new task.
                Database.Execute("UPDATE Content SET TaskId = @p0 WHERE ContentId = @p1", task.Id, contentId);
            }
            // Reads the row back so the caller sees what was written, such as the refreshed
            // BundleGuid.
            return task == null ? null : OpenTask(contentId);
        }

        /// <summary>Moves the task to the step after its own; false when it stands at the last step.</summary>
        internal static bool MoveToNextStep(TaskRecord task)
        {
            var steps = Steps(task.ListId);
            var current = steps.FindIndex(s => s.Id == task.ListWorkflowId);
            // FindIndex returns -1 when the task's step is not found. For example, with 3 steps
            // and current = 2, 2 + 1 >= 3 is true, so the task stays at the last step and the
            // method returns false.
            if (current < 0 || current + 1 >= steps.Count)
                return false;
            // Moving forward clears both the assignee and the rejected flag.
            MoveTo(task, steps[current + 1], null, false);
            return true;
        }

        /// <summary>Sends the task back to the first step, to the user who opened it.</summary>
        internal static void Reject(TaskRecord task)
        {
            // The list must have at least one step, because First throws on an empty sequence.
            MoveTo(task, Steps(task.ListId).First(), task.CreatedBy, true);
        }

        public ListItemTaskStatus GetListItemTaskStatusByListIdContentIdUserId(int listId, Guid? contentId, Guid userId)
        {
            var roles = RolesOf(userId);
            // Being in the workflow depends only on holding a role of one of the list's steps, not
            // on the item's task.
            if (!Steps(listId).Any(s => roles.Contains(s.RoleId)))
                return ListItemTaskStatus.NotInWorkflow;
            var task = contentId.HasValue ? OpenTask(contentId.Value) : null;
            // With no content id (for example, a new item) or no open task, a workflow user may
            // work on the item.
            if (task == null)
                return ListItemTaskStatus.InTaskUser;
            if (task.AssignedTo.HasValue && task.AssignedTo != userId)
                return ListItemTaskStatus.LockedByOtherUser;
            // When the task is free or held by this user, the rejected flag decides between Reject
            // and InTaskUser.
            return task.IsRejected ? ListItemTaskStatus.Reject : ListItemTaskStatus.InTaskUser;
        }

        public TaskViewModel GetTaskById(Guid taskId)
        {
            // Only Id and TaskType are loaded.
            return Database.Single<TaskViewModel>("SELECT Id, TaskType FROM Task WHERE Id = @p0", taskId);
        }

        /// <summary>Gives the item's task to the user, opening it at the first step when there is none.</summary>
        public TaskViewModel TakeOver(int listId, Guid contentId, Guid userId, TaskType taskType)
        {
            // An item without an open task gets one at the first step, already assigned to this
            // user.
            var task = OpenTask(contentId) ?? OpenAtFirstStep(listId, contentId, userId, userId, taskType);
            if (task == null)
                return null;
            // Overwrites the assignee even when another user holds the task, and stores the
            // requested taskType.
            Database.Execute("UPDATE Task SET AssignedTo = @p0, TaskType = @p1, UpdateDate = @p2 WHERE Id = @p3", userId, taskType, DateTime.Now, task.Id);
            return GetTaskById(task.Id);
        }

        private const string Criteria = " FROM Task t JOIN List l ON l.Id = t.ListId LEFT JOIN ListWorkflow w ON w.Id = t.ListWorkflowId LEFT JOIN Role r ON r.Id = t.RoleId LEFT JOIN [User] u ON u.ContentId = t.AssignedTo" +
            " WHERE (@p0 IS NULL OR t.AssignedTo = @p0) AND (@p1 IS NULL OR t.RoleId = @p1) AND (@p2 IS NULL OR t.IsTerminated = @p2) AND (@p3 IS NULL OR t.TaskType = @p3)";

        /// <summary>One page of the tasks, each with its item's title in the language (by its slug), its list, step, role and user.</summary>
        public TaskListViewModel GetTasksByCriteria(int page, int pageSize, Guid? userId, Guid? roleId, bool? isTerminated, int? taskType, string language)
        {
            // A pageSize of 0 or less means all rows in one page.
            pageSize = pageSize > 0 ? pageSize : int.MaxValue;
            // The offset is computed as a long, because pageSize may be int.MaxValue. For example,
            // page 3 with pageSize 20 skips 40 rows, and page 0 counts as page 1.
            object[] args = { userId, roleId, isTerminated, taskType, pageSize, (Math.Max(page, 1) - 1) * (long)pageSize };
            var rows = Database.Table("SELECT t.Id, t.ListId, t.ContentId, t.BundleGuid, l.Title AS ListTitle, l.TableName, w.Title AS StepTitle, r.Title AS RoleTitle, u.Title AS UserTitle, t.TaskType, t.IsTerminated, t.IsRejected, t.CreateDate"
                + Criteria + " ORDER BY t.CreateDate DESC LIMIT @p4 OFFSET @p5", args);
            // Each row runs one more query for its title in the "<TableName>History" table, looked
            // up by the task's bundle. Ordering by the slug test, descending, puts a row in the
            // requested language first and otherwise falls back to any language. ItemTitle is null
            // when no history row exists.
            var tasks = rows.Rows.Cast<System.Data.DataRow>().Select(row => new
            {
                Id = row["Id"],
                ListId = row["ListId"],
                ContentId = row["ContentId"],
                ItemTitle = Database.Scalar("SELECT h.Title FROM [" + row["TableName"] + "History] h LEFT JOIN SiteLanguage s ON s.ContentId = h.SiteLanguageId WHERE h.BundleGuid = @p0 ORDER BY s.Slug = @p1 DESC LIMIT 1", row["BundleGuid"], language),
                ListTitle = row["ListTitle"],
                StepTitle = row["StepTitle"],
                RoleTitle = row["RoleTitle"],
                UserTitle = row["UserTitle"],
                TaskType = ((TaskType)Convert.ToInt32(row["TaskType"])).ToString(),
                IsTerminated = Convert.ToInt32(row["IsTerminated"]) == 1,
                IsRejected = Convert.ToInt32(row["IsRejected"]) == 1,
                CreateDate = row["CreateDate"]
            }).ToList();
            // Total counts every matching task, not just the rows on this page.
            return new TaskListViewModel { TaskList = tasks, Total = GetTaskCountByCriteria(userId, roleId, isTerminated, taskType) };
        }

        public int GetTaskCountByCriteria(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            return Convert.ToInt32(Database.Scalar("SELECT COUNT(*)" + Criteria, userId, roleId, isTerminated, taskType));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Result;
using JALNORELServiceLibrary;

namespace JALNOREL.talnovio.Controllers
{
    /// <summary>
    /// The admin's controllers: the signed-in user (from the session that the forms ticket fills) and the alerts the layout shows.
    /// </summary>
    public class BaseController : Controller
    {
        private List<UserRoleViewModel> roles;

        /// <summary>Puts the signed-in user's account back into the session when the session is new (the forms ticket outlives it).</summary>
        protected override void Initialize(System.Web.Routing.RequestContext requestContext)
        {
            base.Initialize(requestContext);
            if (Session != null && Session["Account"] == null && Request.IsAuthenticated)
                Session["Account"] = ServiceHelper<IUserManagerService>.Use(s => s.GetAccountByUserName(User.Identity.Name));
        }

        protected Guid UserId
        {
            get
            {
                Guid userId;
                return Guid.TryParse(Convert.ToString(Session["UserId"]), out userId) ? userId : Guid.Empty;
            }
        }

        protected List<UserRoleViewModel> Roles
        {
            get { return roles ?? (roles = ServiceHelper<IUserManagerService>.Use(s => s.GetUserRolesByUserId(UserId))); }
        }

        protected Guid RoleId
        {
            get { return Roles.Select(r => r.RoleId).FirstOrDefault(); }
        }

        protected UserViewModel CurrentUser
        {
            get { return ((AccountViewModel)Session["Account"]).User; }
        }

        protected void NotificationAlert(IEnumerable<Alert> alerts)
        {
            TempData["Alerts"] = alerts.Select(a => a.Message).ToList();
        }
    }
}

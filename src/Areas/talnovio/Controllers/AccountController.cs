/*
 * Signs admin users in and out with forms authentication. The POST action checks the credentials
 * through Account, then builds an encrypted ticket cookie from the account the session holds at
 * that point. It stores the user id in the session and redirects. LogOff ends both the ticket and
 * the session.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using JALNOREL.Common.Models.ViewModels;
using Jalnorel.UI.Areas.talnovio.Helpers;
using Jalnorel.UI.Framework.Enums;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    /// <summary>The admin's sign-in screen (the forms-authentication login URL).</summary>
    public class AccountController : Controller
    {
        [HttpGet]
        public ActionResult Login()
        {
            return View();
        }

        [HttpPost]
        public ActionResult Login(string userName, string password, string returnUrl)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                ViewBag.UserName = userName;
                ViewBag.Message = "Kullanıcı adı ve şifre boş geçilemez.";
                return View();
            }

            var account = new Account();
            var result = account.GetCurrentUserAccount(userName, password);
            var signedIn = Session["Account"] as AccountViewModel;
            // A Success result alone is not enough: the session must also hold an account with a
            // User, because the ticket is built from it.
            if (result != LoginResult.Success || signedIn == null || signedIn.User == null)
            {
                ViewBag.UserName = userName;
                ViewBag.Message = account.Message;
                return View();
            }

            var roles = (signedIn.UserRoleSites ?? new UserRoleViewModel[0]).Select(r => r.RoleSlug);
            // The user data is the user id followed by each role slug, joined by "|", e.g.
            // "<id>|admin|editor"; a null role list leaves just the id.
            var ticket = new FormsAuthenticationTicket(1, signedIn.User.UserName, DateTime.Now, DateTime.Now.Add(FormsAuthentication.Timeout), false,
                string.Join("|", new[] { signedIn.User.Id.ToString() }.Concat(roles)), FormsAuthentication.FormsCookiePath);
            Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true, Path = FormsAuthentication.FormsCookiePath });
            Session["UserId"] = signedIn.User.Id.ToString();
            // Only a local URL is followed; a null, empty or off-site address falls back to
            // /talnovio.
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/talnovio");
        }

        public ActionResult LogOff()
        {
            FormsAuthentication.SignOut();
            Session.Abandon();
            return RedirectToAction("Login");
        }
    }
}

/*
 * Authenticates a user name and password against local accounts, an LDAP directory, or both,
 * according to the user-management type read from SettingContext when the object is built.
 * GetCurrentUserAccount picks a path by that mode, and each path first asks IUserManagerService
 * whether the named account is flagged as LDAP or local. Local logins send an MD5 hash of the
 * password to the service. LDAP logins search the directory with a configured account, map the
 * user's userAccountControl value to a LoginResult and then bind with the user's own credentials.
 * A found account view model is put in the session under "Account", and outcomes are written to
 * MLog and turned into message text.
 */
using JALNOREL.Common;
using JALNOREL.Common.Models.ViewModels;
using JALNORELServiceLibrary;
using Jalnorel.UI.Framework.Enums;
using System;
using System.DirectoryServices;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace Jalnorel.UI.Areas.talnovio.Helpers
{
    public class Account : AccountViewModel
    {
        public string CurrentUserAuthenticationMode { get; set; }

        private void SettingUserAuthenticationMode()
        {
            // Read once in the constructor, so later changes to the setting do not affect an
            // existing instance; GetCurrentUserAccount compares it case-sensitively with "local",
            // "both" and "ldap".
            CurrentUserAuthenticationMode = SettingContext.Current.UserManagement.Type;
        }

        public Account()
        {
            SettingUserAuthenticationMode();
        }      

        #region Authentication

        /// <summary>
        /// Resets this instance's Message, Status, User and UserRoleSites; the account that
        /// actually logged in is the separate view model that GetLoginLocalAccount places in the
        /// session.
        /// </summary>
        private void SetAccountDefaultValue(string message)
        {
            this.Message = message;
            this.Status = false;
            this.User = null;
            this.UserRoleSites = null;
        }

        /// <summary>
        /// Yönetim ekranında hangi Authentication modu kullanılıyor
        /// </summary>
        /// <returns>LoginResult</returns>

        public LoginResult GetCurrentUserAccount(string UserName = "UserName", string Password = "Password")
        {
            // Returned unchanged when the user name contains "UserName" (a case-sensitive
            // substring test, so "myUserName" is skipped too) or when the mode matches none of the
            // cases.
            var result = LoginResult.AccountDisabled;

            if (!UserName.Contains("UserName"))
            {
                switch (CurrentUserAuthenticationMode)
                {
                    case "local":
                        result = LoginLocalAuthentication(UserName, Password);
                        // Runs after every attempt in this branch, success included, so this
                        // instance ends with Status false and User null and only Message reflects
                        // the outcome.
                        SetAccountDefaultValue(GetUserAccountControlResult(result,false));
                        break;
                    case "both":
                        result = LoginMixModeAuthentication(UserName, Password);
                        SetAccountDefaultValue(GetUserAccountControlResult(result,false));
                        break;
                    case "ldap":
                        // GetDirectoryUser is evaluated before LoginLDAPAuthentication checks the
                        // account type, so the configured server is contacted on every LDAP-mode
                        // attempt; a null entry from it later yields UserDoesNotExist.
                        result = LoginLDAPAuthentication(GetDirectoryUser(), UserName, Password);
                        SetAccountDefaultValue(GetUserAccountControlResult(result, false));
                        break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Karma login modunda LDAP_Account yada Local_Account için Authentication yapılıyor
        /// </summary>
        /// <param name="UserName">Kullanıcı Adı parametre olarak alınıyor</param>
        /// <param name="Password">Şifre parametre olarak alınıyor</param>
        private LoginResult LoginMixModeAuthentication(string UserName, string Password)
        {
            var result = LoginResult.UserDoesNotExist;
            // Looks up the account type here to choose a branch; the chosen method repeats the
            // same service lookup before doing its own check.
            var mode = GetAccountControlResult(UserName);
            switch (mode)
            {
                case LoginResult.LDAP_Account:
                    result = LoginLDAPAuthentication(GetDirectoryUser(), UserName, Password, "MixMode");
                    if (result != LoginResult.Success)
                        SetAccountDefaultValue("Bu uygulamaya erişmeye yetkiniz yok");
                    break;
                case LoginResult.Local_Account:
                    result = LoginLocalAuthentication(UserName, Password, "MixMode");
                    break;
                // Reached when the service returns no user, leaving UserDoesNotExist.
                default:
                    break;
            }

            // A view model left in the session by an earlier request is marked as failed and given
            // this attempt's message, so a failed mixed-mode login does not leave an older Status
            // true in place.
            if (result != LoginResult.Success && HttpContext.Current.Session["Account"] != null)
            {
                ((AccountViewModel)HttpContext.Current.Session["Account"]).Status = false;
                ((AccountViewModel)HttpContext.Current.Session["Account"]).Message = GetUserAccountControlResult(result, false);

            }

            return result;
        }

        /// <summary>
        /// Karma authentication yada LDAP Authentication için Ldap Authentication yapılmaktadır
        /// </summary>
        /// <param name="directoryEntry">Kullanıcı Adı ve şifre bilgisi parametre olarak alınıyor</param>
        private LoginResult LoginLDAPAuthentication(DirectoryEntry directoryEntry, string userName = "UserName", string Password = "Password",string mode = "LDAP")
        {
    
            // Accounts not flagged as LDAP skip the directory and are logged and returned as
            // UserDoesNotExist.
            LoginResult result = LoginResult.UserDoesNotExist;
            bool isLDAPUser = GetAccountControlResult(userName) == LoginResult.LDAP_Account;
            if (isLDAPUser)
                result = IsValidDirectoryUser(directoryEntry, userName, Password);


            // Local_Account here comes from IsValidDirectoryUser after the user's own directory
            // bind succeeded; the local record is then fetched by name alone, since the bind
            // already tested the password.
            if (result == LoginResult.Local_Account)
            {
                MLogBinding("LDAP User logged on.", mode, userName, "LDAP account", GetUserAccountControlResult(result, true));

                var accountByMcms = ServiceHelper<IUserManagerService>.Use(s => s.GetAccountByUserName(userName));

                result = GetLoginLocalAccount(accountByMcms);
                // GetLoginLocalAccount returns AccountDisabled only when the service record has no
                // User, and that case is shown as a no-access message.
                SetAccountDefaultValue(result == LoginResult.AccountDisabled ? "Bu uygulamaya erişmeye yetkiniz yok" : GetUserAccountControlResult(result, false));
                MLogBinding(result == LoginResult.Success ? "Local User logged on." : "Local User does not Exist.", mode, userName, "Local Database account", GetUserAccountControlResult(result, true));
            }
            else
                MLogBinding("LDAP User does not Exist.", mode, userName, "LDAP account", GetUserAccountControlResult(result, true));

            return result;
        }

        /// <summary>
        /// Writes one "User" entry at Information level whose text combines mode, user name, local
        /// DateTime.Now, account kind and result text; the first argument is the event code.
        /// </summary>
        void MLogBinding(string EventCode, string Mode, string UserName, string AccountName, string Result)
        {
            JALNOREL.talnovio.Core.MLog.Add("User", EventCode, string.Format("Mode: {0} authentication, User: {1}, Logon Time:{2},  Account: {3}, Result: {4}",
             Mode, UserName, DateTime.Now, AccountName, Result), false, "Information");
        }

        /// <summary>
        /// Local_Account Authentication işlemleri yapılıyor.
        /// </summary>
        /// <param name="UserName">Kullanıcı Adı</param>
        /// <param name="Password">Şifre</param>
        private LoginResult LoginLocalAuthentication(string UserName, string Password,string mode  = "Local")
        {
            // Stays AccountDisabled for accounts not flagged local, so an LDAP account tried in
            // local mode is refused without calling the service's LogOn.
            LoginResult result = LoginResult.AccountDisabled;
            bool isLocalUser = GetAccountControlResult(UserName) == LoginResult.Local_Account;
            if (isLocalUser)
            {
                // The password becomes its MD5 hex digest before it is sent, so LogOn must compare
                // it against digests made the same way.
                var accountByMcms = ServiceHelper<IUserManagerService>.Use(s => s.LogOn(UserName, FormsAuthentication.HashPasswordForStoringInConfigFile(Password, "md5")));
                result = GetLoginLocalAccount(accountByMcms);
            }
            // The event code and the result text both use the same two fixed strings, so every
            // non-Success result, AccountDisabled included, is logged as "Local User does not
            // Exist."
            MLogBinding((result == LoginResult.Success) ? "Local User logged on." : "Local User does not Exist.", mode, UserName, "Local Database account", result != LoginResult.Success ? "Local User does not Exist." : "Local User logged on.");
            return result;
        }


        /// <summary>
        /// Treats a view model with a non-null User as a successful login: it marks the model
        /// Status true, stores it in the session under "Account" and sets its success message.
        /// Otherwise the model is left untouched and AccountDisabled is returned.
        /// </summary>
        private LoginResult GetLoginLocalAccount(AccountViewModel accountByMcms)
        {

            var result = LoginResult.AccountDisabled;
            if (accountByMcms.User != null)
            {
                accountByMcms.Status = true;
                HttpContext.Current.Session["Account"] = accountByMcms;
                result = LoginResult.Success;
                accountByMcms.Message = GetUserAccountControlResult(result, false);
            }

            return result;
        }

        /// <summary>
        /// Mixmode veya LDAP_Account için gerekli kontrol
        /// </summary>
        /// <param name="userName">Kullanıcı Adı veya Eposta</param>
        private LoginResult GetAccountControlResult(string userName)
        {

            // Defaults to UserDoesNotExist when the service finds no user; a user whose IsLDAPUser
            // is null counts as local, and only an explicit true makes it an LDAP account.
            var result = LoginResult.UserDoesNotExist;
            var accountUser = ServiceHelper<IUserManagerService>.Use(s => s.GetAccountByUserName(userName).User);

            if (accountUser != null)
            {
                if (accountUser.IsLDAPUser != null)
                {
                    result = accountUser.IsLDAPUser.Value == true ? LoginResult.LDAP_Account : LoginResult.Local_Account;
                }
                else
                {
                    result = LoginResult.Local_Account;
                }
            }



            return result;
        }

        /// <summary>
        /// Kullanıcı Hesabının Authentication Kontrolüne Yardımcı Enumerator bilgisini üretiyor.
        /// </summary>

        private LoginResult GetUserAccountControlValue(ref LoginResult result, int iUserAccountControl)
        {
            // Maps an exact integer to the enum member with that value. A number matching no case,
            // such as a userAccountControl with several flags set whose sum is not itself a listed
            // member, leaves result as the caller passed it in. The return value and the ref
            // argument end equal.
            switch (iUserAccountControl)
            {
                case (int)LoginResult.LDAP_Account:
                    result = LoginResult.LDAP_Account;
                    break;
                case (int)LoginResult.LDAPServerDoesNotExist:
                    result = LoginResult.LDAPServerDoesNotExist;
                    break;
                case (int)LoginResult.UserDoesNotExist:
                    result = LoginResult.UserDoesNotExist;
                    break;
                case (int)LoginResult.Success:
                    result = LoginResult.Success;
                    break;
                case (int)LoginResult.Script:
                    result = LoginResult.Script;
                    break;
                case (int)LoginResult.AccountDisabled:
                    result = LoginResult.AccountDisabled;
                    break;
                case (int)LoginResult.HomeDirectoryRequired:
                    result = LoginResult.HomeDirectoryRequired;
                    break;
                case (int)LoginResult.AccountLockedOut_DEPRECATED:
                    result = LoginResult.AccountLockedOut_DEPRECATED;
                    break;
                case (int)LoginResult.PasswordNotRequired:
                    result = LoginResult.PasswordNotRequired;
                    break;
                case (int)LoginResult.PasswordCannotChange_DEPRECATED:
                    result = LoginResult.PasswordCannotChange_DEPRECATED;
                    break;
                case (int)LoginResult.EncryptedTextPasswordAllowed:
                    result = LoginResult.EncryptedTextPasswordAllowed;
                    break;
                case (int)LoginResult.TempDuplicateAccount:
                    result = LoginResult.TempDuplicateAccount;
                    break;
                case (int)LoginResult.NormalAccount:
                    result = LoginResult.NormalAccount;
                    break;
                case (int)LoginResult.InterDomainTrustAccount:
                    result = LoginResult.InterDomainTrustAccount;
                    break;
                case (int)LoginResult.WorkstationTrustAccount:
                    result = LoginResult.WorkstationTrustAccount;
                    break;
                case (int)LoginResult.ServerTrustAccount:
                    result = LoginResult.ServerTrustAccount;
                    break;
                case (int)LoginResult.PasswordDoesNotExpire:
                    result = LoginResult.PasswordDoesNotExpire;
                    break;
                case (int)LoginResult.MnsLogonAccount:
                    result = LoginResult.MnsLogonAccount;
                    break;
                case (int)LoginResult.SmartCardRequired:
                    result = LoginResult.SmartCardRequired;
                    break;
                case (int)LoginResult.TrustedForDelegation:
                    result = LoginResult.TrustedForDelegation;
                    break;
                case (int)LoginResult.AccountNotDelegated:
                    result = LoginResult.AccountNotDelegated;
                    break;
                case (int)LoginResult.UseDesKeyOnly:
                    result = LoginResult.UseDesKeyOnly;
                    break;
                case (int)LoginResult.DontRequirePreauth:
                    result = LoginResult.DontRequirePreauth;
                    break;
                case (int)LoginResult.PasswordExpired_DEPRECATED:
                    result = LoginResult.PasswordExpired_DEPRECATED;
                    break;
                case (int)LoginResult.TrustedToAuthenticateForDelegation:
                    result = LoginResult.TrustedToAuthenticateForDelegation;
                    break;
                case (int)LoginResult.NoAuthDataRequired:
                    result = LoginResult.NoAuthDataRequired;
                    break;
            }

            return result;
        }

        private string GetUserAccountControlResult(LoginResult loginResult, bool isLog)
        {
            // Used for language acess accountViewModel.Message
            string returnString = string.Empty;

            // isLog selects English text for the MLog entry or the user-facing text stored in
            // Message; a value with no case of its own falls to the default pair.
            switch (loginResult)
            {

                case LoginResult.LDAP_Account:
                    returnString = isLog ? "LDAP: LDAPUserAccount " : "LDAP tanımlı kullanıcı Hesabı.";
                    break;
                case LoginResult.LDAPServerDoesNotExist:
                    returnString = isLog ? "WARNING! LDAP: LDAPServerDoesNotExist" :  "LDAP Server'a ulaşılamıyor. Sistem yöneticinizle iletişime geçiniz.";
                    break;
                case LoginResult.UserDoesNotExist:
                    returnString = isLog ? "WARNING! LDAP: UserDoesNotExist" : "Kullanıcı adınızı ve şifrenizi kontrol edip tekrar deneyiniz.";
                    break;
                case LoginResult.Success:
                    returnString =  isLog ? "Login is successful" : "Giriş işlemi başarılı";
                    break;
                case LoginResult.Script:
                    returnString = isLog ? "WARNING! LDAP: Script = 0x0001" : "Hesap mevcut değil!";
                    break;
                case LoginResult.AccountDisabled:
                    returnString = isLog ? "WARNING! LDAP: AccountDisabled = 0x0002" : "Hesap Devre Dışı!";
                    break;
                case LoginResult.HomeDirectoryRequired:
                    returnString = isLog ? "WARNING! LDAP: HomeDirectoryRequired = 0x0008" : "Ana Dizin Gerekli!";
                    break;
                case LoginResult.AccountLockedOut_DEPRECATED:
                    returnString = isLog ? "WARNING! LDAP: AccountLockedOut_DEPRECATED = 0X0010" : "Hesap Kilitli!";
                    break;
                case LoginResult.PasswordNotRequired:
                    returnString = isLog ? "WARNING! LDAP: PasswordNotRequired = 0x0020" : "Şifre gerekmemektedir!";
                    break;
                case LoginResult.PasswordCannotChange_DEPRECATED:
                    returnString = isLog ? "WARNING! LDAP: PasswordCannotChange_DEPRECATED = 0x0040" : "Şifrenizi değiştirmeye yetkiniz yok!";
                    break;
                case LoginResult.EncryptedTextPasswordAllowed:
                    returnString = isLog ? "WARNING! LDAP: EncryptedTextPasswordAllowed = 0x0080" : "Encrypt edilmiş şifreye izin verilmektedir!";
                    break;
                case LoginResult.TempDuplicateAccount:
                    returnString = isLog ? "WARNING! LDAP: TempDuplicateAccount = 0x0100" : "Tekrarlanan hesap!";
                    break;
                case LoginResult.NormalAccount:
                    returnString = isLog ? "LDAP: NormalAccount = 0x0200 " : "Normal Hesap.";
                    break;
                case LoginResult.InterDomainTrustAccount:
                    returnString = isLog ? "WARNING! LDAP: InterDomainTrustAccount = 0x0800" : "Interdomain Emanet Hesabı!";
                    break;
                case LoginResult.WorkstationTrustAccount:
                    returnString = isLog ? "WARNING! LDAP: WorkstationTrustAccount = 0x1000" : "Workstation Emanet Hesabı";
                    break;
                case LoginResult.ServerTrustAccount:
                    returnString = isLog ? "WARNING! LDAP: ServerTrustAccount = 0x2000" : "Sunucu Emanet Hesabı";
                    break;
                case LoginResult.PasswordDoesNotExpire:
                    returnString = isLog ? "WARNING! LDAP: PasswordDoesNotExpire = 0x10000" : "Şifrenin süresi henuz dolmamış.";
                    break;
                case LoginResult.MnsLogonAccount:
                    returnString = isLog ? "WARNING! LDAP: MnsLogonAccount = 0x20000" : "Mns Hesap Oturum Açma";
                    break;
                case LoginResult.SmartCardRequired:
                    returnString = isLog ?  "WARNING! LDAP: SmartCardRequired = 0x40000" : "Hesap açmak için SmartKart gerekli!";
                    break;
                case LoginResult.TrustedForDelegation:
                    returnString = isLog ? "WARNING! LDAP: TrustedForDelegation = 0x80000" : "Delegasyon için güvenilir!";
                    break;
                case LoginResult.AccountNotDelegated:
                    returnString = isLog ? "WARNING! LDAP: AccountNotDelegated = 0x100000" : "Hesap delege edilemez!";
                    break;
                case LoginResult.UseDesKeyOnly:
                    returnString = isLog ? "WARNING! LDAP: UseDesKeyOnly = 0x200000" : "Yalnızca DESKEY kullanılır!";
                    break;
                case LoginResult.DontRequirePreauth:
                    returnString = isLog ? "WARNING! LDAP: DontRequirePreauth = 0x400000" : "Ön talimat gerekemez!";
                    break;
                case LoginResult.PasswordExpired_DEPRECATED:
                    returnString = isLog ? "WARNING! LDAP: PasswordExpired_DEPRECATED = 0x800000" : "Şifrenin kullanım zamanı dolmuş!";
                    break;
                case LoginResult.TrustedToAuthenticateForDelegation:
                    returnString = isLog ? "WARNING! LDAP: TrustedToAuthenticateForDelegation = 0x1000000" : "Delege için güvenilir kimlik doğrulaması yapılmalı!";
                    break;
                case LoginResult.NoAuthDataRequired:
                    returnString = isLog ? "WARNING! LDAP: NoAuthDataRequired = 0x2000000" : "Kimlik doğrulaması için veri gerekmiyor!";
                    break;
                default:
                    returnString = isLog ? "Please check the user and password information" : "Lütfen kullanıcı ve parola bilgilerinizi kontrol edin";
                    break;
            }
            return returnString;
        }

        private LoginResult IsValidDirectoryUser(DirectoryEntry directoryEntry, string UserName, string Password)
        {
            // Starts as AccountDisabled, which is also what remains if the userAccountControl
            // value matches no mapped member.
            LoginResult loginResult = LoginResult.AccountDisabled;
            if (directoryEntry != null)
            {
                try
                {
                    // The searcher is rooted at the configured-account entry built by
                    // GetDirectoryUser and walks the whole subtree below it.
                    using (DirectorySearcher dSearcher = new DirectorySearcher(directoryEntry))
                    {
                        dSearcher.SearchRoot = directoryEntry;
                        //  Please note that you should change this query in the case of your ldap structure.
                        dSearcher.Filter = string.Format("(&(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(UserName));

                        dSearcher.SearchScope = SearchScope.Subtree;

                        // FindOne takes only the first match; no match gives UserDoesNotExist.
                        SearchResult result = dSearcher.FindOne();

                        if (result != null)
                        {

                            // get result rule from user account entry property
                            int flags;
                            // Reads the first userAccountControl value of the found user; that
                            // user's entry is disposed before the value is mapped.
                            using (DirectoryEntry userEntry = result.GetDirectoryEntry())
                                flags = Convert.ToInt32(userEntry.Properties["userAccountControl"][0]);
                            // The configured-account entry is closed once the search is done, and
                            // the finally block closes it again on every path.
                            directoryEntry.Close();

                            loginResult = GetUserAccountControlValue(ref loginResult, flags);
                            // Only a mapped value equal to Local_Account leads on to the bind with
                            // the user's own credentials; any other mapped value is returned as it
                            // is.
                            if (loginResult == LoginResult.Local_Account)
                            {
                                try
                                {
                                    using (DirectoryEntry userDirectoryEntry = GetDirectoryUser(UserName, Password))
                                    {
                                        // Reading Name forces the entry to bind with the supplied
                                        // credentials. A rejected bind, or a null entry when the
                                        // server path is not found, throws and is caught below as
                                        // UserDoesNotExist.
                                        string name = userDirectoryEntry.Name;
                                    }
                                }
                                catch (Exception)
                                {
                                    loginResult = LoginResult.UserDoesNotExist;
                                }
                            }
                        }
                        else
                        {
                            loginResult = LoginResult.UserDoesNotExist;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Passing Script through the ref parameter also sets loginResult to Script, so
                    // any exception during the search makes the method return Script after logging
                    // the exception message.
                    MLogBinding(ex.Message, "LDAP", UserName, "LDAP account", GetUserAccountControlResult(GetUserAccountControlValue(ref loginResult, (int)LoginResult.Script), true));
                }
                finally
                {
                    directoryEntry.Close();
                }
            }
            else
            {
                loginResult = LoginResult.UserDoesNotExist;
            }
            return loginResult;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            // Escapes the characters RFC 4515 reserves in filter values as a backslash plus two
            // hex digits, e.g. "a*b(" becomes "a\2ab\28"; null or empty input is returned as it
            // is.
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new System.Text.StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(ch); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// LDAP Setting 
        /// </summary>
        /// <returns>LDAP Kullanıcısı varsa DirectoryEntry tipine cast edilip return ediliyor</returns>
        private DirectoryEntry GetDirectoryUser()
        {
            DirectoryEntry directoryEntry = null;

            // Returns null when user management or its LDAP settings are missing, and
            // IsValidDirectoryUser then returns UserDoesNotExist.
            if (SettingContext.Current.UserManagement != null && SettingContext.Current.UserManagement.Ldap != null)
            {
                string ldapServer = SettingContext.Current.UserManagement.Ldap.Server.ToString().Contains("LDAP://") ? SettingContext.Current.UserManagement.Ldap.Server.ToString() : "LDAP://" + SettingContext.Current.UserManagement.Ldap.Server.ToString();

                if (!string.IsNullOrEmpty(SettingContext.Current.UserManagement.Ldap.Port.ToString()))
                {
                    ldapServer = ldapServer + ":" + SettingContext.Current.UserManagement.Ldap.Port.ToString();
                }

                // Uses the configured LDAP credentials; this entry roots the user search in
                // IsValidDirectoryUser.
                directoryEntry = GetDirectoryObject(ldapServer, SettingContext.Current.UserManagement.Ldap.Username.ToString(), SettingContext.Current.UserManagement.Ldap.Password.ToString());
            }
            return directoryEntry;
        }

        /// <returns> Kullanıcı adı ve parola ile DirectoryEntry bilgisi return ediliyor.</returns>
        private DirectoryEntry GetDirectoryUser(string UserName, string Password)
        {

            DirectoryEntry directoryEntry = null;

            string ldapServer = SettingContext.Current.UserManagement.Ldap.Server.ToString().Contains("LDAP://") ? SettingContext.Current.UserManagement.Ldap.Server.ToString() : "LDAP://" + SettingContext.Current.UserManagement.Ldap.Server.ToString();

            if (!string.IsNullOrEmpty(SettingContext.Current.UserManagement.Ldap.Port.ToString()))
            {
                ldapServer = ldapServer + ":" + SettingContext.Current.UserManagement.Ldap.Port.ToString();
            }
            directoryEntry = GetDirectoryObject(ldapServer, UserName, Password);

            return directoryEntry;
        }
        /// <summary>
        /// Specifies parameters (DomainPath, UserName, Password) to be used in Directory.
        /// </summary>
        /// <param name="DomainPath"> It should be LDAP parameters in this type contact.</param>
        /// <param name="UserName">User's name stated.</param>
        /// <param name="Password">User's password stated.</param>
        /// <returns>Bilgileri Descripe edip bilgi dönen fonksiyon.</returns>
        private DirectoryEntry GetDirectoryObject(string DomainPath, string UserName, string Password)
        {
            try
            {
                // Checks that the path exists before building an entry and returns null when it
                // does not; the constructor does not bind, so rejected credentials surface on
                // first use of the entry.
                return DirectoryEntry.Exists(DomainPath) == false ? null : new DirectoryEntry(DomainPath, UserName, Password);
            }
            catch (Exception)
            {
                // Any exception from the existence check is logged as LDAPServerDoesNotExist and
                // turned into a null entry, which the login path ends as UserDoesNotExist.
                LoginResult loginResult = LoginResult.LDAPServerDoesNotExist;

                MLogBinding("LDAP Server does not exist!", "LDAP", UserName, "LDAP account", GetUserAccountControlResult(GetUserAccountControlValue(ref loginResult, (int)loginResult), true));
                return null;
            }
        }
        #endregion
    }
}

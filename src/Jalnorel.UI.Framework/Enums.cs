using System.Web;

namespace Jalnorel.UI.Framework.Enums
{
    /// <summary>
    /// The result of a sign-in. The Active Directory userAccountControl flags keep their values;
    /// an enabled directory account (NormalAccount, 0x200) is a Local_Account for the CMS.
    /// </summary>
    public enum LoginResult
    {
        LDAPServerDoesNotExist = -4,
        UserDoesNotExist = -3,
        LDAP_Account = -2,
        Success = -1,
        Script = 0x0001,
        AccountDisabled = 0x0002,
        HomeDirectoryRequired = 0x0008,
        AccountLockedOut_DEPRECATED = 0x0010,
        PasswordNotRequired = 0x0020,
        PasswordCannotChange_DEPRECATED = 0x0040,
        EncryptedTextPasswordAllowed = 0x0080,
        TempDuplicateAccount = 0x0100,
        NormalAccount = 0x0200,
        Local_Account = NormalAccount,
        InterDomainTrustAccount = 0x0800,
        WorkstationTrustAccount = 0x1000,
        ServerTrustAccount = 0x2000,
        PasswordDoesNotExpire = 0x10000,
        MnsLogonAccount = 0x20000,
        SmartCardRequired = 0x40000,
        TrustedForDelegation = 0x80000,
        AccountNotDelegated = 0x100000,
        UseDesKeyOnly = 0x200000,
        DontRequirePreauth = 0x400000,
        PasswordExpired_DEPRECATED = 0x800000,
        TrustedToAuthenticateForDelegation = 0x1000000,
        NoAuthDataRequired = 0x2000000
    }

    public enum UGStatusCode
    {
        InfrastructureIssue = 1
    }

    public static class UGStatusCodeExtension
    {
        /// <summary>Answers the request with the status code and the Talnovio code, and ends it when asked.</summary>
        public static void WriteTalnovioStatusCode(UGStatusCode code, int httpStatusCode, bool endResponse)
        {
            var response = HttpContext.Current.Response;
            response.Clear();
            response.StatusCode = httpStatusCode;
            response.TrySkipIisCustomErrors = true;
            response.ContentType = "text/plain";
            response.AddHeader("X-Talnovio-Status", code.ToString());
            response.Write("Talnovio: " + code + " (" + (int)code + ")");
            if (endResponse)
                response.End();
        }
    }
}

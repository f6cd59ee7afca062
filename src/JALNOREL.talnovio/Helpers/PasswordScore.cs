/*
 * Password strength levels, from Blank at 0 up to VeryStrong at 5, in increasing order.
 */
using System.Security.Cryptography.X509Certificates;
using JALNORELServiceLibrary;

namespace JALNOREL.talnovio.Helpers
{
    public enum PasswordScore
    {
        Blank = 0,
        VeryWeak = 1,
        Weak = 2,
        Medium = 3,
        Strong = 4,
        VeryStrong = 5
    }
}

/*
 * Returns the UI culture from the cookie named by Settings.CultureKey, defaulting to "tr" when
 * absent.
 */
using System.Resources;
using System.Web;
using JALNOREL.Common;
using JALNOREL.Common.Helper;

namespace Jalnorel.UI.Areas.talnovio.Helpers
{
    public class UtilAdmin
    {


        public static string CurrentLanguage()
        {
            return CookieHelper.GetCookieValue(Settings.CultureKey) ?? "tr";

        }

    }
}

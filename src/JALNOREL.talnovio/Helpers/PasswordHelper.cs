/*
 * Scores password strength: an empty password and one under eight characters get fixed scores, and
 * longer ones start at 2 and gain a point each for a digit, mixed case and a listed symbol.
 */
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace JALNOREL.talnovio.Helpers
{
    public class PasswordHelper
    {
        public static PasswordScore CheckStrength(string password)
        {
            // Worked example: "Password1" has 9 characters, giving 2; a digit makes 3; upper and
            // lower case make 4; with no symbol, 4 is cast to PasswordScore.
            int score = 1;

            if (password.Length < 1)
                return PasswordScore.Blank;
            if (password.Length < 8)
                return PasswordScore.VeryWeak;

            if (password.Length >= 8)
                score++;

            if (Regex.IsMatch(password, @"[0-9]+(\.[0-9][0-9]?)?", RegexOptions.ECMAScript))

                score++;
            if (Regex.IsMatch(password, @"^(?=.*[a-z])(?=.*[A-Z]).+$", RegexOptions.ECMAScript))
                score++;

            // The character class also lists the comma, so a comma counts as a symbol.
            if (Regex.IsMatch(password, @"[!,@,#,$,%,^,&,*,?,_,~,-,£,(,)]", RegexOptions.ECMAScript))
                score++;

            return (PasswordScore)score;
        }
    }
}

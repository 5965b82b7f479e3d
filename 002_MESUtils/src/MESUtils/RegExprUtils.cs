/*
 * Wraps Regex.IsMatch, taking the pattern first and the input second.
 */
using System.Text.RegularExpressions;

namespace MESUtils
{
    public class RegExprUtils
    {
        public static bool IsMatch(string pattern, string input)
        {
            return Regex.IsMatch(input, pattern);
        }
    }
}

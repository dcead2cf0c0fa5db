// Stand-in for the maker's WDUtilities library: only the members WDActivation calls.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WDUtilities
{
    public static class StringUtils
    {
        // The trimmed, non-empty pieces; null for null or empty input
        public static string[] Tokenize(string text, char[] separators)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }

            return text.Split(separators).Select(piece => piece.Trim()).Where(piece => piece.Length > 0).ToArray();
        }

        public static bool IsValidEmailAddress(string address)
        {
            return !String.IsNullOrEmpty(address) && Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    public static class ComponentInfo
    {
        // The assembly's version; String.Empty when there is no assembly
        public static string GetProductVersion(string upgradeCode, Assembly assembly)
        {
            return (null == assembly) ? String.Empty : assembly.GetName().Version.ToString();
        }
    }
}

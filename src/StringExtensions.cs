/*
 * Appends "/" unless the string already ends with one: "a/b" becomes "a/b/".
 */
using System;

namespace GARMEREL.Update
{
    public static class StringExtensions
    {
        public static string EnsureTrailingSlash(this string input)
        {
            if (!input.EndsWith("/"))
            {
                return $"{input}/";
            }

            return input;
        }
    }
}

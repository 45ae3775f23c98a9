/*
 * Overlays a value on the right end of a template, so "0000" and "25" give "0025"; a value longer
 * than the template yields an empty string.
 */
using System;

namespace CytaRix.Apps.Helpers
{
    internal class RENNONIXStrings
    {
        public static string StuffTemplate(string template, string value)
        {
            // zero based indx.
            if (value.Length > template.Length)
                return String.Empty;

            int indx = value.Length;
            string leftPart = template.Substring(0, template.Length - indx);

            return leftPart + value;
        }

    }
}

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

            string tmplt = template;
            int indx = value.Length;
            string leftPart = tmplt.Substring(0, tmplt.Length - indx);
            string rightPart = value;

            return leftPart + rightPart;
        }

    }
}

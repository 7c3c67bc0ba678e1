/*
 * Provides a fixed, read-only list of two-letter country codes. Germany is listed first and every
 * other code follows in alphabetical order.
 */
using System.Collections.Generic;
using System.Linq;

namespace tab2bill.Models
{
    public static class CountryCodes
    {
        /// <summary>
        /// The grouping in the literal does not survive. OrderBy gives DE the key "\0", which sorts
        /// ahead of every letter code, and sorts the rest alphabetically, so AT follows DE.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
            new[]
            {
                // Deutschland zuerst
                "DE",

                // EU-Staaten
                "AT","BE","BG","CY","CZ","DK","EE","ES","FI","FR","GB","GR","HR","HU","IE","IT",
                "LT","LU","LV","MT","NL","PL","PT","RO","SE","SI","SK",

                // Weitere europäische
                "AL","BA","BY","CH","IS","LI","ME","MK","NO","RS","TR","UA","XK",

                // wichtige Handelsländer
                "AE","AU","BR","CA","CN","IN","JP","KR","MX","RU","SA","SG","US","ZA"
            }
            .Distinct()
            .OrderBy(x => x == "DE" ? "\0" : x) // Deutschland anzeigen zuerst
            .ToArray();
    }
}

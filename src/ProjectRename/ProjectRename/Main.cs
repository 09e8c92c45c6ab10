/*
 * Parses a delimited string into a list of four-field tuples. Entries are separated by "::>>" and
 * fields within an entry by "==>>", and absent fields become empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectRename
{
    public static class AppExtensions
    {
        public static List<Tuple<string, string, string, string>> ExtractOptions(this string s)
        {
            // Blank entries are dropped, so "a==>>b::>>" yields one tuple (a, b, "", "").
            var result = s.Split(new string[] { "::>>" }, StringSplitOptions.None)
                           .Where(x => !string.IsNullOrWhiteSpace(x))
                           .Select(x =>
                                   {
                                       var p = x.Split(new string[] { "==>>" }, StringSplitOptions.None);
                                       var A = p[0].Trim();
                                       var B = p.Length > 1 ? p[1].Trim() : "";
                                       var C = p.Length > 2 ? p[2].Trim() : "";
                                       // Any fields after the fourth are ignored.
                                       var D = p.Length > 3 ? p[3].Trim() : "";
                                       return new Tuple<string, string, string, string>(A, B, C, D);
                                   })
                           .ToList();
            
            // The result is never empty: input without entries yields a single tuple of four empty
            // strings.
            return result.Count > 0 ? result : new List<Tuple<string, string, string, string>> { new Tuple<string, string, string, string>("", "", "", "") };
        }
    }

}

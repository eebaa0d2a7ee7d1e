/*
 * Adds a UriBuilder extension that merges a dictionary of parameters into the existing query
 * string, escaping keys and values.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bradenix.Util
{
    public static class UriBuilderExtension
    {
        /// <summary>
        /// Appends the parameters, escaped, after the existing query; null adds nothing.
        /// </summary>
        public static void AddQueryParams(this UriBuilder uriBuilder, Dictionary<string, string> queryParams)
        {
            if (queryParams == null)
            {
                return;
            }

            // Query keeps its leading '?', so it is trimmed first; for example, '?a=1' plus {b: "x
            // y", c: null} gives a=1&b=x%20y&c=.
            var query = new StringBuilder(uriBuilder.Query.TrimStart('?'));
            foreach (var param in queryParams)
            {
                query.Append(query.Length > 0 ? "&" : "")
                    .Append(Uri.EscapeDataString(param.Key)).Append('=')
                    .Append(Uri.EscapeDataString(param.Value ?? string.Empty));
            }
            uriBuilder.Query = query.ToString();
        }
    }
}

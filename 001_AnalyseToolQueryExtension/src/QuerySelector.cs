/*
 * Loads SQL text from embedded resources under AnalyseToolQueryExtension.Resources.Queries and
 * fills in placeholders. The out overload reads a whole file. One string overload substitutes
 * properties into that whole text. The other first cuts out a named block between "-- BLS name"
 * and "-- BLE" markers. Values are inserted as quoted SQL string literals.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AnalyseToolQueryExtension
{
    public static class QuerySelector
    {
        /// <summary>
        /// The name may be given with or without ".sql", so "UnitInfo.sql" and "UnitInfo" both load
        /// the resource "AnalyseToolQueryExtension.Resources.Queries.UnitInfo.sql". Replace removes
        /// ".sql" anywhere in the name, not only at its end.
        /// </summary>
        public static void Get(string query, out string data)
        {
            if (string.IsNullOrEmpty(query))
            {
                data = null;
                return;
            }

            query = query.Replace(".sql", "");
            string resourceName = $"AnalyseToolQueryExtension.Resources.Queries.{query}.sql";
            var assembly = Assembly.GetExecutingAssembly();

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource is written to the console and yields null. No exception is
                // thrown.
                if (stream == null)
                {
                    Console.WriteLine(
                        $"Resource not found! Time : {DateTime.Now} | File : {resourceName} | Query : {query}"
                    );
                    data = null;
                    return;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    string sqlQuery = reader.ReadToEnd();
                    data = sqlQuery;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty name or a missing resource. For example, properties {":UNIT" →
        /// "A'1"} replace each ":UNIT" with 'A''1'.
        /// </summary>
        public static string Get(string query, Dictionary<string, string> properties = null)
        {
            if (string.IsNullOrEmpty(query)) return null;

            Get(query, out string data);

            // Keys are replaced as plain text, longest first, so a key that is a prefix of another
            // key cannot change that longer placeholder. A resource that was not found stays null.
            if (data != null && properties != null && properties.Count > 0)
            {
                properties.Keys.OrderByDescending(k => k.Length).ToList().ForEach(ps =>
                {
                    data = data.Replace(ps, QuoteLiteral(properties[ps]));
                });
            }

            return data;
        }
        
        /// <summary>
        /// Unlike the whole-file overload, a missing block throws, while a missing resource returns
        /// null.
        /// </summary>
        public static string Get(string query, string blockName, Dictionary<string, string> properties = null)
        {
            if (string.IsNullOrEmpty(query)) return null;

            Get(query, out string data);
            if (data == null) return null;
            
            // blockName is matched as plain text and must be followed by whitespace, so it never
            // matches a longer name. The lazy group stops at the first "-- BLE" after the
            // "-- BLS name" marker.
            Regex regex = new Regex(@"-- BLS\s*" + Regex.Escape(blockName) + @"\s+([\s\S]*?)-- BLE", RegexOptions.IgnoreCase);
            Match match = regex.Match(data);
            
            if (!match.Success)
                throw new Exception($"Lekérdezés '{blockName}' nem található.");

            // Every semicolon in the block is removed, including any inside string literals.
            var outStr = match.Groups[1].Value.Trim().Replace(";", "");

            if (properties != null && properties.Count > 0)
            {
                properties.Keys.OrderByDescending(k => k.Length).ToList().ForEach(ps =>
                {
                    outStr = outStr.Replace(ps, QuoteLiteral(properties[ps]));
                });
            }

            return outStr;
        }

        /// <summary>
        /// Doubles each single quote and wraps the value in quotes, so It's becomes 'It''s' and
        /// null becomes ''.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns full manifest names, including the prefix and ".sql". Get expects only the part
        /// after the prefix.
        /// </summary>
        public static List<string> QueryNames()
        {
            var assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();

            return resourceNames
                .Where(r => r.StartsWith("AnalyseToolQueryExtension.Resources.Queries") && r.EndsWith(".sql"))
                .ToList();
        }
    }
}

using System;

namespace SqlScripter.BusinessLogic
{
    public static class SqlUtil
    {
        /// <summary>
        /// True when the script, after leading white space, "--" comment lines and "/* */" comment
        /// blocks, starts with value, ignoring case.
        /// </summary>
        public static bool SqlStartWith(string sql, string value)
        {
            var pos = 0;
            while (pos < sql.Length)
            {
                int end;
                if (char.IsWhiteSpace(sql[pos]))
                {
                    pos++;
                }
                else if (string.CompareOrdinal(sql, pos, "--", 0, 2) == 0)
                {
                    // A "--" comment runs to the end of its line. Without a newline the rest of
                    // the script is comment and nothing can match.
                    end = sql.IndexOf('\n', pos);
                    pos = end == -1 ? sql.Length : end + 1;
                }
                else if (string.CompareOrdinal(sql, pos, "/*", 0, 2) == 0)
                {
                    end = sql.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                    pos = end == -1 ? sql.Length : end + 2;
                }
                else
                {
                    break;
                }
            }
            // Only leading comments are skipped: "SELECT 1 -- USE x" does not start with USE.
            return string.Compare(sql, pos, value, 0, value.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}

using System.Collections.Generic;

namespace Convert2IDML.Search
{
    /// <summary>
    /// Builds the index query statements in one place.
    /// </summary>
    public static class SearchIndexQuery
    {
        /// <summary>
        /// Indexed rows that carry the marker and have one of this row's extensions.
        /// </summary>
        public static string Sql(SearchIndexRow row)
        {
            var clauses = new List<string>();
            foreach (string extension in row.Extensions)
            {
                // Single quotes are doubled so an extension cannot end the string literal; "o'x"
                // becomes '.o''x'. A null extension becomes '.'.
                clauses.Add("System.FileExtension = '." + (extension ?? "").Replace("'", "''") + "'");
            }

            // Example for ["doc", "docx"]: ... = TRUE AND (System.FileExtension = '.doc' OR
            // System.FileExtension = '.docx').
            return "SELECT System.ItemUrl FROM SystemIndex WHERE \""
                + SearchIndexMarker.PropertyName + "\" = TRUE AND ("
                + string.Join(" OR ", clauses) + ")";
        }
    }
}

/*
 * Extension readers for columns that may be NULL. A NULL string comes back as an empty string and
 * a NULL date as null, so callers can't tell a NULL string from an empty one.
 */
using System;
using System.Data.SqlClient;

namespace BPM.NET.Activities.Persistance.Repository
{
    static class DataReaderHelper
    {
        public static string GetNullableString(this SqlDataReader reader, int colIndex)
        {
            if (!reader.IsDBNull(colIndex))
                return reader.GetString(colIndex);
            else
                return string.Empty;
        }

        public static DateTime? GetNullableDateTime(this SqlDataReader reader, int colIndex)
        {
            if (!reader.IsDBNull(colIndex))
                return reader.GetDateTime(colIndex);
            else
                return null;
        }
    }
}

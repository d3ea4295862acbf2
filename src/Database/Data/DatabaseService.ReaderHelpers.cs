/*
 * Static helpers for query code: they escape a user filter into a LIKE pattern and read columns by
 * name as text, UTC dates or decimals.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Fennorio.Data;

public partial class DatabaseService
{
    // LIKE pattern for "... LIKE @like ESCAPE '\'"
    private static string LikePattern(string? filter)
    {
        // Backslash is escaped first so the escapes added for % and _ are not doubled. For
        // example, " 5%_x " becomes %5\%\_x%.
        var text = (filter ?? "").Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
        // A null or blank filter gives "%%", which matches every non-null value.
        return "%" + text + "%";
    }

    private static DateTime ToDateTime(string? utcText) => ToUtcDateTimeOrMin(utcText);

    private static DateTime? ToNullableDateTime(string? utcText) => ToUtcNullableDateTime(utcText);

    private static DateTime ToTimestampUtc(string? utcText) => ToUtcDateTimeOrMin(utcText);

    private static string? Text(SqliteDataReader reader, string column)
    {
        var i = reader.GetOrdinal(column);
        // Any stored type is returned as text through ToString. This lets UtcDate parse dates
        // stored as text.
        return reader.IsDBNull(i) ? null : reader.GetValue(i).ToString();
    }

    private static DateTime? UtcDate(SqliteDataReader reader, string column)
        => ToUtcNullableDateTime(Text(reader, column));

    private static decimal? Decimal(SqliteDataReader reader, string column)
    {
        var i = reader.GetOrdinal(column);
        // Invariant culture, so a text value such as "1.5" parses the same on every device locale.
        return reader.IsDBNull(i) ? null : Convert.ToDecimal(reader.GetValue(i), CultureInfo.InvariantCulture);
    }
}

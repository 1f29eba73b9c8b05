using System.Data.Common;
using System.Globalization;
using Zenvitor.SyncAgent.Models;

namespace Zenvitor.SyncAgent.Data;

/// <summary>
/// Reading and comparing column values the same way on the ERP (ODBC) and POS (MySQL) sides, so an
/// unchanged row is recognised whichever provider returned it.
/// </summary>
internal static class SyncValues
{
    public static readonly SyncEntityResult Created = new(1, 0, 0);
    public static readonly SyncEntityResult Updated = new(0, 1, 0);
    public static readonly SyncEntityResult Skipped = new(0, 0, 1);

    public static string Text(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    public static string? NullableText(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : Text(reader, index);

    public static long Long(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? 0 : Convert.ToInt64(reader.GetValue(index), CultureInfo.InvariantCulture);

    public static long? NullableLong(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : Long(reader, index);

    public static decimal Decimal(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    // Access answers -1 for Yes, the stand-in and MySQL 1.
    public static bool Bool(DbDataReader reader, int index) => Long(reader, index) != 0;

    public static DateTime Date(DbDataReader reader, int index) =>
        Convert.ToDateTime(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL and an empty text are the same value; numbers compare by value, dates to the second.
    /// </summary>
    public static bool Same(object? stored, object? value)
    {
        stored = stored is DBNull ? null : stored;
        return value switch
        {
            null or string => string.Equals(Convert.ToString(stored, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty, ((string?)value)?.Trim() ?? string.Empty, StringComparison.Ordinal),
            _ when stored is null => false,
            bool flag => (Convert.ToInt64(stored, CultureInfo.InvariantCulture) != 0) == flag,
            DateTime date => ToSecond(Convert.ToDateTime(stored, CultureInfo.InvariantCulture)) == ToSecond(date),
            _ => Convert.ToDecimal(stored, CultureInfo.InvariantCulture) == Convert.ToDecimal(value, CultureInfo.InvariantCulture)
        };
    }

    private static DateTime ToSecond(DateTime value) => value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));

    /// <summary>
    /// "MESA:12" with table MESA gives 12; another table, a blank key or a non-number give null.
    /// </summary>
    public static int? ParseKey(string? erpKey, string table) =>
        !string.IsNullOrWhiteSpace(erpKey)
        && erpKey.StartsWith(table + ":", StringComparison.OrdinalIgnoreCase)
        && int.TryParse(erpKey[(table.Length + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;
}

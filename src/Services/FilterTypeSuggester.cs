/*
 * Maps a SQL column's data type to a filter type and builds a ReportColumnInput with a readable
 * display name for it. Table or view columns keep their name and get a display name derived from
 * it. Procedure result columns are keyed by position instead, and the live name is used as the
 * display name as it is.
 */
using System.Globalization;
using System.Text;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Services;

public static class FilterTypeSuggester
{
    /// <summary>
    /// Lookup sets compare type names ignoring case, so "DATETIME" and "datetime" both count as
    /// dates.
    /// </summary>
    private static readonly HashSet<string> DateTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "date", "datetime", "datetime2", "smalldatetime"
    };

    private static readonly HashSet<string> NumberTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "int", "bigint", "smallint", "tinyint", "decimal", "numeric", "float", "real", "money", "smallmoney"
    };

    public static ReportColumnInput Suggest(SqlColumnDto column, int sortOrder)
    {
        // Date types are checked first, then number types, then "bit", which this arm compares
        // exactly. Any other type, such as varchar, falls back to a text filter.
        var filterType = column.DataType switch
        {
            _ when DateTypes.Contains(column.DataType) => FilterType.DateRange,
            _ when NumberTypes.Contains(column.DataType) => FilterType.NumberRange,
            "bit" => FilterType.Boolean,
            _ => FilterType.Text,
        };
        return new ReportColumnInput(
            ColumnName: column.ColumnName,
            DisplayName: ToDisplayName(column.ColumnName),
            DataType: column.DataType,
            IsVisibleInGrid: true,
            IsFilterable: filterType != FilterType.None,
            FilterType: filterType,
            SortOrder: sortOrder);
    }

    /// <summary>
    /// Builds a report column for a procedure result column. The column is keyed by its
    /// position in the result set; the live column name becomes the display name.
    /// </summary>
    public static ReportColumnInput SuggestForProcedure(SqlColumnDto liveColumn, int index)
    {
        var filterType = liveColumn.DataType switch
        {
            _ when DateTypes.Contains(liveColumn.DataType) => FilterType.DateRange,
            _ when NumberTypes.Contains(liveColumn.DataType) => FilterType.NumberRange,
            "bit" => FilterType.Boolean,
            _ => FilterType.Text,
        };
        // A result column at index 3 becomes "col_3" with sort order 3, so renaming a column in
        // the procedure leaves its key unchanged.
        return new ReportColumnInput(
            ColumnName: $"col_{index}",
            DisplayName: liveColumn.ColumnName,
            DataType: liveColumn.DataType,
            IsVisibleInGrid: true,
            IsFilterable: filterType != FilterType.None,
            FilterType: filterType,
            SortOrder: index);
    }

    private static string ToDisplayName(string columnName)
    {
        // Convert snake_case and PascalCase to title case: BranchNo → Branch No, CollectionDt → Collection Dt
        var snake = columnName.Replace("_", " ");
        var result = new StringBuilder();
        for (int i = 0; i < snake.Length; i++)
        {
            // A space goes in only where a capital follows a lowercase letter, so runs of capitals
            // like "ID" stay together.
            if (i > 0 && char.IsUpper(snake[i]) && char.IsLower(snake[i - 1]))
                result.Append(' ');
            result.Append(snake[i]);
        }
        // Lowercasing first makes title casing start from a clean base: "CUSTOMER_ID" becomes
        // "CUSTOMER ID", then "customer id", then "Customer Id".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(result.ToString().ToLower(CultureInfo.InvariantCulture).Trim());
    }
}

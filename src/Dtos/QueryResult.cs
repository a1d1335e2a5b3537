/*
 * Immutable record types that carry report query rows, saved pivot layouts and account-balance
 * requests and results between the API and its callers.
 */
namespace RaporViewer.Api.Dtos;

public record ReportQueryResult(List<string> Columns, List<Dictionary<string, object?>> Rows, int TotalCount);
public record ReportFullDataResult(List<string> Columns, List<Dictionary<string, object?>> Rows, bool Truncated);
public record PivotStateDto(string ConfigJson, DateTime UpdatedAt);
public record SavePivotStateRequest(string ConfigJson);
public record AccountBalanceDto(string GroupValue, string Label, decimal Debit, decimal Credit);
/// <summary>
/// Only GroupColumn, DebitColumn, CreditColumn, DateColumn and To must be given; From, LabelColumn
/// and GroupPrefixLength default to null.
/// </summary>
public record AccountBalanceRequest(
    string GroupColumn,
    string DebitColumn,
    string CreditColumn,
    string DateColumn,
    DateTime To,
    DateTime? From = null,
    string? LabelColumn = null,
    int? GroupPrefixLength = null
);

/// <summary>
/// Alias, Transform and Edges are optional and default to null.
/// </summary>
public record AggregateDimension(string Column, string? Alias = null, string? Transform = null, List<double>? Edges = null);

/*
 * Immutable records describing a grouped aggregation query and its result, which comes back as
 * dictionary rows with a truncation flag.
 */
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

public record AggregateMeasure(string Column, string Op, string Alias);

/// <summary>
/// Desc defaults to true, so sorting is descending unless the caller turns it off.
/// </summary>
public record AggregateRequest(
    List<AggregateDimension> Dimensions,
    List<AggregateMeasure> Measures,
    List<FilterValue>? Filters = null,
    List<FilterValue>? Exclude = null,
    string? OrderBy = null,
    bool Desc = true,
    int? Top = null);

public record AggregateResult(List<Dictionary<string, object?>> Rows, bool Truncated);

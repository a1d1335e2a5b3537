/*
 * Immutable record holding a column, an operator and two optional string values.
 */
namespace RaporViewer.Api.Dtos;

public record KpiConditionDto(
    string Column,
    string Operator,
    string? Value,
    string? ValueTo);

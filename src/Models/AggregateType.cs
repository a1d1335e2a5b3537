/*
 * Aggregation functions a caller can choose: sum, average, count, minimum, maximum.
 */
namespace RaporViewer.Api.Models;

public enum AggregateType
{
    Sum,
    Avg,
    Count,
    Min,
    Max
}

/*
 * Kinds of report filter input, with None for no filter.
 */
namespace RaporViewer.Api.Models;

public enum FilterType
{
    Text,
    Select,
    DateRange,
    NumberRange,
    Boolean,
    None
}

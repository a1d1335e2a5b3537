/*
 * Immutable record with an Id, name, category, icon and SortOrder for a menu entry.
 */
namespace RaporViewer.Api.Dtos;

public record ReportMenuItemDto(
    int Id,
    string Name,
    string Category,
    string Icon,
    int SortOrder);

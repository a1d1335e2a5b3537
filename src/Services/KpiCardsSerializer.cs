using System.Text.Json;
using System.Text.Json.Serialization;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Services;

/// <summary>
/// Helpers for the Report.KpiCards JSON column. Stored as a JSON array of
/// <see cref="KpiCardRefDto"/>; the API exposes <c>List&lt;KpiCardRefDto&gt;</c>.
/// </summary>
public static class KpiCardsSerializer
{
    /// <summary>Maximum number of KPI cards kept.</summary>
    public const int MaxCards = 8;

    public static List<KpiCardRefDto>? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<List<KpiCardRefDto>>(json);
            // An empty array maps to null like missing JSON, and more than eight cards are
            // silently cut.
            return parsed is { Count: > 0 } ? parsed.Take(MaxCards).ToList() : null;
        }
        catch (JsonException) { return null; }
    }

    public static string? Serialize(List<KpiCardRefDto>? cards)
    {
        // Returns null rather than "[]" so a cleared list stores as no value.
        if (cards is null || cards.Count == 0) return null;
        return JsonSerializer.Serialize(cards.Take(MaxCards).ToList());
    }
}

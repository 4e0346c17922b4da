using System.Text.Json;

namespace AuPropMonFull;

internal static class JsonElementExtensions
{
    /// <summary>The elements of an array; any other kind has none, so a bad feed body yields no rows.</summary>
    internal static IEnumerable<JsonElement> AsRows(this JsonElement element) =>
        element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : [];
}

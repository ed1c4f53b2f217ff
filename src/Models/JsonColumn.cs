using System.Text.Json;

namespace SolveLin.Core.Models;

// Colonnes JSON.
internal static class JsonColumn
{
    // Sérialisée en camelCase ; la désérialisation ignore la casse.
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

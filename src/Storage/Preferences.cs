/*
 * Keeps application-wide preferences as one JSON object in memory, read from the preferences file
 * on first access and written back in full after every change. All public reads and writes take
 * the same lock, and Reload drops the cache so the next access reads the file again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolveLin.Core.Storage;

/// <summary>Per application preferences that do not belong to any one library. They are small and
/// read very often, so the file is kept in memory.</summary>
public static class Preferences
{
    private static readonly object Gate = new();
    private static JsonObject? _cache;

    private static JsonObject Data
    {
        get
        {
            if (_cache != null) return _cache;
            try
            {
                var path = AppPaths.PreferencesFile;
                if (File.Exists(path)) _cache = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            }
            catch { /* ignore */ }
            // If the file is missing, unreadable or not a JSON object, an empty object is cached,
            // and the file is not read again until Reload.
            return _cache ??= new JsonObject();
        }
    }

    public static string? GetString(string key)
    {
        lock (Gate) return Data[key]?.GetValue<string>();
    }

    public static int GetInt(string key)
    {
        // A missing key or a value that is not an int gives 0.
        lock (Gate)
            return Data[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
    }

    public static T? Get<T>(string key)
    {
        lock (Gate)
        {
            var node = Data[key];
            return node == null ? default : node.Deserialize<T>();
        }
    }

    public static void Set<T>(string key, T? value)
    {
        lock (Gate)
        {
            // A null value removes the key, which is how Remove works.
            if (value == null) Data.Remove(key);
            else Data[key] = JsonSerializer.SerializeToNode(value);
            Save();
        }
    }

    public static void Remove(string key) => Set<object>(key, null);

    public static void Reload()
    {
        lock (Gate) _cache = null;
    }

    /// <summary>
    /// Save has no lock of its own; Set calls it while holding Gate.
    /// </summary>
    private static void Save()
    {
        var path = AppPaths.PreferencesFile;
        // Writing to a temporary file first means a failed write leaves the previous preferences
        // file untouched.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}

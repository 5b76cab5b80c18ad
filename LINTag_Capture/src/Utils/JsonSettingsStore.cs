using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LINTag_Capture.Utils;

/// <summary>Settings objects whose public fields mirror the keys of a JSON file.</summary>
public static class JsonSettingsStore
{
    private static readonly ConditionalWeakTable<object, string> Sources = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Writes each key of the file onto the public field of that name; fields the file does not name
    /// keep their values, keys without a field are passed over. A file that is no JSON object, or a
    /// value of the wrong type, throws.
    /// </summary>
    public static void OverlayFromFile(string path, object target)
    {
        var json = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                   ?? throw new JsonException($"{path}: not a JSON object");
        foreach (var (key, value) in json)
        {
            var field = target.GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance);
            if (field == null) continue;
            try
            {
                field.SetValue(target, value.Deserialize(field.FieldType, Options));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                throw new JsonException($"{path}: '{key}' is not a {field.FieldType.Name}", ex);
            }
        }
        Sources.AddOrUpdate(target, path);
    }

    /// <summary>Writes every public field back to the file the object was overlaid from; none: nothing is written.</summary>
    public static void WriteBack(object source)
    {
        if (!Sources.TryGetValue(source, out var path)) return;
        var json = new JsonObject();
        foreach (var field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            json[field.Name] = JsonSerializer.SerializeToNode(field.GetValue(source), field.FieldType, Options);
        File.WriteAllText(path, json.ToJsonString(Options));
    }
}

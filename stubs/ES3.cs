// Stand-in for Easy Save 3 (ES3), the host game's save-file library: keys and values in one JSON
// file per save slot under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// Keeps each save as a System.Text.Json dictionary, and that serializer skips public fields by
/// default, so values like Vector3 do not round-trip as they do in Easy Save 3.
/// </summary>
public static class ES3
{
    private static string PathOf(string filePath) => Path.IsPathRooted(filePath) ? filePath : Path.Combine(UnityEngine.Application.persistentDataPath, filePath);

    private static Dictionary<string, JsonElement> Read(string filePath)
    {
        var path = PathOf(filePath);
        return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) : new Dictionary<string, JsonElement>();
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out var value)) throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\".");
        return value.Deserialize<T>();
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var value) ? value.Deserialize<T>() : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        var data = Read(filePath);
        data[key] = JsonSerializer.SerializeToElement(value);
        var path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(data));
    }
}

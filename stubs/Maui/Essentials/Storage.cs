// Stand-in for the Essentials storage members the app calls: app data folder, preferences and secure storage in JSON files, files.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Maui.Storage;

public static class FileSystem
{
    /// <summary>LocalApplicationData/Fennorio (XDG_DATA_HOME moves it); created on use.</summary>
    public static string AppDataDirectory =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Fennorio")).FullName;
}

/// <summary>A string → JSON value map kept in one file of the app data folder.</summary>
sealed class JsonStore
{
    readonly string _file;
    public JsonStore(string file) => _file = file;

    string PathName => Path.Combine(FileSystem.AppDataDirectory, _file);

    JsonObject Load()
    {
        try { return File.Exists(PathName) ? JsonNode.Parse(File.ReadAllText(PathName)) as JsonObject ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public T Get<T>(string key, T defaultValue)
    {
        lock (this)
        {
            var node = Load()[key];
            if (node == null) return defaultValue;
            try { return node.Deserialize<T>()!; }
            catch (Exception) { return defaultValue; }
        }
    }

    public void Update(Action<JsonObject> change)
    {
        lock (this)
        {
            var o = Load();
            change(o);
            File.WriteAllText(PathName, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

public interface IPreferences
{
    void Remove(string key, string? sharedName = null);
    void Set<T>(string key, T value, string? sharedName = null);
    T Get<T>(string key, T defaultValue, string? sharedName = null);
}

public static class Preferences
{
    public static IPreferences Default { get; } = new JsonPreferences();

    public static string Get(string key, string defaultValue) => Default.Get(key, defaultValue);
    public static void Set(string key, string value) => Default.Set(key, value);

    sealed class JsonPreferences : IPreferences
    {
        readonly JsonStore _store = new("preferences.json");
        /// <summary>
        /// sharedName is not used, so every call shares preferences.json, while MAUI keeps a
        /// separate store for each shared name.
        /// </summary>
        public void Remove(string key, string? sharedName = null) => _store.Update(o => o.Remove(key));
        public void Set<T>(string key, T value, string? sharedName = null) => _store.Update(o => o[key] = JsonSerializer.SerializeToNode(value));
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => _store.Get(key, defaultValue);
    }
}

public static class SecureStorage
{
    /// <summary>
    /// Values are kept as plain JSON in the app data folder, and only reading is offered, while
    /// MAUI's SecureStorage uses the platform's key store, such as the Keychain on iOS or the
    /// Keystore on Android.
    /// </summary>
    static readonly JsonStore Store = new("securestorage.json");
    public static Task<string?> GetAsync(string key) => Task.FromResult(Store.Get<string?>(key, null));
}

public class FileBase
{
    public FileBase(string fullPath) => FullPath = fullPath;
    public string FullPath { get; }
    public string FileName => Path.GetFileName(FullPath);
    public string ContentType => Path.GetExtension(FullPath).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };
    public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
}

public class FileResult : FileBase
{
    public FileResult(string fullPath) : base(fullPath) { }
}

public class ReadOnlyFile : FileBase
{
    public ReadOnlyFile(string fullPath) : base(fullPath) { }
}

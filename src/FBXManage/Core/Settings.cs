/*
 * Defines the persisted shapes: app-wide settings (library roots, favorites, recent items, tags,
 * view options, window bounds) and per-folder metadata. SettingsStore loads settings.json once at
 * construction and Save writes that same instance back, so callers change Settings in place and
 * then call Save.
 */
using System.IO;
using System.Text.Json;

namespace FBXManage.Core;

public sealed class LibraryRoot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}

public sealed class WindowBounds
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double? X { get; set; }
    /// <summary>
    /// X and Y are nullable so a missing position stays distinct from a position of zero.
    /// </summary>
    public double? Y { get; set; }
    public bool Maximized { get; set; }
}

public sealed class AppSettings
{
    public List<LibraryRoot> Roots { get; set; } = new();
    public List<string> Favorites { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public string Sort { get; set; } = "name";
    public string View { get; set; } = "grid";
    public bool ShowFiles { get; set; } = true;
    public WindowBounds Window { get; set; } = new();
}

/// <summary>每个文件夹自己的 .fbxmanage/meta.json。</summary>
public sealed class FolderMeta
{
    private List<string> _tags = new();
    /// <summary>
    /// The setter turns null into an empty list, so "tags": null in JSON still leaves Tags usable.
    /// </summary>
    public List<string> Tags { get => _tags; set => _tags = value ?? new(); }
    public string? Note { get; set; }
    public string? Cover { get; set; }
}

/// <summary>settings.json 的读写。文件缺失或损坏时使用默认设置。</summary>
public sealed class SettingsStore
{
    private readonly string _file;

    public SettingsStore(string file)
    {
        _file = file;
        Settings = Load(file);
    }

    public AppSettings Settings { get; }

    public void Save()
    {
        // GetFullPath first, so a bare file name still yields a real parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        File.WriteAllText(_file, JsonSerializer.Serialize(Settings, Json.Pretty));
    }

    private static AppSettings Load(string file)
    {
        try
        {
            if (File.Exists(file)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Json.Options) ?? new();
        }
        catch (Exception ex)
        {
            AppPaths.Log($"读取设置失败，使用默认设置: {ex.Message}");
        }
        return new AppSettings();
    }
}

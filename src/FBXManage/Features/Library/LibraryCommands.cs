/*
 * Binds the front end's named commands to library, settings and shell operations on the router,
 * and defines the data shapes those calls return. Each handler reads its arguments by key, calls
 * the library service or settings store, and returns a result for the router to send back.
 * Handlers whose operation has no result answer with an ok flag instead. Commands that change
 * settings or tags also send an event through the push callback so the page learns of the change.
 */
using FBXManage.Core;

namespace FBXManage.Features.Library;

/// <summary>
/// Card for a folder or file in a listing. Kind defaults to folder, CoverKind to none and Exists to
/// true when a producer leaves them unset.
/// </summary>
public sealed class CardDto
{
    public string Kind { get; set; } = "folder";
    public string? Rel { get; set; }
    public string Name { get; set; } = "";
    public string RootId { get; set; } = "";
    public string Path { get; set; } = "";
    public long Mtime { get; set; }
    public string? CoverUrl { get; set; }
    public string CoverKind { get; set; } = "none";
    public int ChildFolders { get; set; }
    public int FileCount { get; set; }
    public long Size { get; set; }
    public string? Ext { get; set; }
    public string? FileKind { get; set; }
    public bool Favorite { get; set; }
    public int TagCount { get; set; }
    public bool Exists { get; set; } = true;
    public List<string> Tags { get; set; } = new();
    public string? Note { get; set; }
}

public sealed class ListResult
{
    public string RootId { get; set; } = "";
    public string RootName { get; set; } = "";
    public string RootPath { get; set; } = "";
    public string Path { get; set; } = "";
    public string? ParentPath { get; set; }
    public string? SelfCoverUrl { get; set; }
    public List<CardDto> Items { get; set; } = new();
    public bool Truncated { get; set; }
}

public sealed class StatsDto
{
    public int Files { get; set; }
    public int Models { get; set; }
    public int Textures { get; set; }
    public long Bytes { get; set; }
    public bool Truncated { get; set; }
}

public sealed class OverviewDto
{
    public int RootCount { get; set; }
    public int FolderCount { get; set; }
    public int FileCount { get; set; }
    public int ModelCount { get; set; }
    public long Bytes { get; set; }
    public int FavoriteCount { get; set; }
    public List<CardDto> Roots { get; set; } = new();
    public List<CardDto> Recent { get; set; } = new();
    public List<string> Tags { get; set; } = new();
}

public sealed class TagOpDto
{
    public int Affected { get; set; }
    public List<string> Tags { get; set; } = new();
}

public static class LibraryCommands
{
    /// <summary>
    /// Must run before the web page sends commands. push takes an event name and a payload, and is
    /// used here to announce settings and tag changes.
    /// </summary>
    public static void Register(IpcRouter router, LibraryService library, SettingsStore store, Action<string, object?> push)
    {
        router.Register("app.info", _ => new
        {
            version = typeof(LibraryCommands).Assembly.GetName().Version?.ToString(3) ?? "0.1.0",
            dataDir = AppPaths.DataDir,
            webRoot = AppPaths.WebRoot,
            commands = router.Commands.Count,
            runtime = Environment.Version.ToString(),
        });

        router.Register("settings.get", _ => new
        {
            sort = store.Settings.Sort,
            view = store.Settings.View,
            showFiles = store.Settings.ShowFiles,
            tags = store.Settings.Tags,
            favorites = store.Settings.Favorites,
        });

        // A missing or empty key leaves the current value. showFiles becomes true only for the
        // exact string true, so any other non-empty value, such as 1, turns it off. The store is
        // saved and the event pushed even when nothing changed.
        router.Register("settings.update", args =>
        {
            var sort = args.Str("sort");
            var view = args.Str("view");
            var showFiles = args.Str("showFiles");
            if (!string.IsNullOrEmpty(sort)) store.Settings.Sort = sort;
            if (!string.IsNullOrEmpty(view)) store.Settings.View = view;
            if (!string.IsNullOrEmpty(showFiles)) store.Settings.ShowFiles = showFiles == "true";
            store.Save();
            push("settings.changed", new { sort = store.Settings.Sort, view = store.Settings.View, showFiles = store.Settings.ShowFiles });
            return new { ok = true };
        });

        // Recent items are capped at 12, and favorites are reported only as a count.
        router.Register("library.overview", _ => new
        {
            roots = library.Roots(),
            recent = library.Recent().Take(12).ToList(),
            favorites = library.Favorites().Count,
            tags = store.Settings.Tags,
        });

        router.Register("library.roots", _ => library.Roots());
        router.Register("library.addRoot", args => library.AddRoot(args.Str("path")));
        // Void operations like this one answer with an ok flag, so the caller still gets a reply
        // once the removal returns.
        router.Register("library.removeRoot", args =>
        {
            library.RemoveRoot(args.ReqString("rootId"));
            return new { ok = true };
        });
        router.Register("library.renameRoot", args => library.RenameRoot(args.ReqString("rootId"), args.ReqString("name")));

        // includeFiles defaults to true when absent; path is optional.
        router.Register("library.list", args => library.List(args.ReqString("rootId"), args.Str("path"), args.Bool("includeFiles", true)));
        router.Register("library.stats", args => library.Stats(args.StrList("paths")));
        router.Register("library.describe", args => library.Describe(args.ReqString("path")));

        router.Register("library.favorites", _ => library.Favorites());
        router.Register("library.recent", _ => library.Recent());

        router.Register("cover.set", args => library.SetCover(args.ReqString("path"), args.Str("imagePath")));
        router.Register("cover.clear", args => library.ClearCover(args.ReqString("path")));

        router.Register("meta.save", args => library.SaveMeta(args.ReqString("path"), args.StrList("tags"), args.Str("note")));
        // The resulting tag list is pushed so views holding tags can update, and the same result
        // is then returned to the caller.
        router.Register("library.tagDelete", args =>
        {
            var result = library.DeleteTag(args.ReqString("tag"));
            push("tags.changed", result.Tags);
            return result;
        });
        router.Register("library.tagRename", args =>
        {
            var result = library.RenameTag(args.ReqString("tag"), args.ReqString("name"));
            push("tags.changed", result.Tags);
            return result;
        });

        router.Register("fs.createFolder", args => library.CreateFolder(args.ReqString("parentPath"), args.ReqString("name")));
        router.Register("fs.rename", args => library.Rename(args.ReqString("path"), args.ReqString("name")));
        router.Register("fs.delete", args =>
        {
            library.Delete(args.ReqString("path"));
            return new { ok = true };
        });
        // Returns the favourite state after the toggle, under a favorite key.
        router.Register("fs.favorite", args => new { favorite = library.ToggleFavorite(args.ReqString("path")) });
        router.Register("fs.open", args =>
        {
            ShellOps.OpenWithDefaultApp(args.ReqString("path"));
            return new { ok = true };
        });
        router.Register("fs.reveal", args =>
        {
            ShellOps.RevealInExplorer(args.ReqString("path"));
            return new { ok = true };
        });
    }
}

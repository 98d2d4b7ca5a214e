/*
 * Keeps a list of library root folders in settings and runs every browse and edit action for
 * folders and files under those roots. Most public methods first map the incoming path to its
 * deepest containing root through RootOf and IsInside, and reject paths outside every root with an
 * IpcException. Each folder's tags, note and cover live in its own hidden ".fbxmanage" subfolder
 * as meta.json plus cover.* files; folder listings, folder counts and the meta walk skip that
 * subfolder by name. The settings lists Roots, Favorites, Recent and Tags are changed in place and
 * written out with _store.Save() after each change. Image URLs come from _hosts.Url, called with
 * the root path, the file path and the file's write time.
 */
using System.IO;
using FBXManage.Core;

namespace FBXManage.Features.Library;

/// <summary>
/// 模型库业务。模型库不是一个外置的独立文件夹，而是一组"在磁盘上受后端托管的根目录"：
/// 一个模型包可以是任意文件夹的任意层级，不仅限于库里的一层目录。
/// 跨文件夹的操作，全部经由本类完成。
/// </summary>
public sealed class LibraryService
{
    /// <summary>文件夹内的"保留目录"名：存放封面与元数据。任何扫描都必须跳过它。</summary>
    public const string MetaDirName = ".fbxmanage";
    /// <summary>
    /// Name of the JSON file inside MetaDirName; ReadMeta, WriteMeta and EnumerateMetas all build
    /// its path as folder/.fbxmanage/meta.json.
    /// </summary>
    private const string MetaFileName = "meta.json";

    /// <summary>单次列表最大条目数，防止超大目录卡死界面。</summary>
    private const int MaxItems = 800;

    /// <summary>
    /// Owner of the shared AppSettings; every change to Roots, Favorites, Recent or Tags must be
    /// followed by _store.Save() to persist it.
    /// </summary>
    private readonly SettingsStore _store;
    /// <summary>
    /// Produces the URLs for cover and image files; exposed through Hosts so other code uses the
    /// same map.
    /// </summary>
    private readonly WebHostMap _hosts;

    public LibraryService(SettingsStore store, WebHostMap hosts)
    {
        _store = store;
        _hosts = hosts;
    }

    /// <summary>
    /// Read on each access rather than cached, so methods always see the store's current settings
    /// object.
    /// </summary>
    private AppSettings Settings => _store.Settings;
    public WebHostMap Hosts => _hosts;

    // ---------------------------------------------------------- root list (模型库集合)

    public List<CardDto> Roots()
    {
        // Builds one "root" card per configured root in settings order, including roots whose
        // folder is missing.
        var list = new List<CardDto>();
        foreach (var r in Settings.Roots)
        {
            bool exists = Directory.Exists(r.Path);
            // A missing root still yields a card, with zero counts, no cover and Exists = false,
            // so it can be shown and removed.
            var dir = exists ? new DirectoryInfo(r.Path) : null;
            var card = new CardDto
            {
                Kind = "root",
                Name = r.Name, Path = r.Path, RootId = r.Id, Rel = "",
                Mtime = dir is null ? 0 : ToMs(dir.LastWriteTimeUtc),
                CoverUrl = dir is null ? null : FindCover(r, dir)?.Url,
                CoverKind = dir is null ? "none" : FindCover(r, dir)?.Kind ?? "none",
                ChildFolders = dir is null ? 0 : CountDirs(dir),
                FileCount = dir is null ? 0 : CountFiles(dir),
                Exists = exists,
                Favorite = true,
            };
            list.Add(card);
        }
        return list;
    }

    /// <summary>把任意文件夹加入模型库。若它已在某个库里则直接返回该库。</summary>
    public CardDto AddRoot(string? path)
    {
        // Only a null or blank path opens the folder picker; a blank picker result falls through
        // to the "cancelled" error.
        path = string.IsNullOrWhiteSpace(path) ? ShellOps.PickFolder("选择要加入模型库的文件夹") : path;
        if (string.IsNullOrWhiteSpace(path)) throw new IpcException("cancelled", "已取消");
        // Normalising to a full path without trailing separators keeps stored root paths
        // comparable with the case-insensitive equality below and with IsInside.
        path = Path.GetFullPath(path).TrimEnd('\\', '/');
        if (!Directory.Exists(path)) throw new IpcException("not_found", "文件夹不存在");

        var duplicate = Settings.Roots.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        // Adding the same folder twice, in any letter case, returns the existing root's card
        // instead of creating a second entry.
        if (duplicate is not null) return Roots().First(c => c.RootId == duplicate.Id);

        // When the path has no last segment, as with a drive root, GetFileName is empty and the
        // full path becomes the display name.
        string name = Path.GetFileName(path);
        if (string.IsNullOrWhiteSpace(name)) name = path;
        // The id is the first 8 hex characters of a dashless GUID, for example "3f2a9c01".
        var root = new LibraryRoot { Id = Guid.NewGuid().ToString("N")[..8], Name = name, Path = path };
        Settings.Roots.Add(root);
        _store.Save();
        _hosts.Url(path, path, DateTime.UtcNow);   // 预热虚拟主机，便于前端立刻取图
        return Roots().First(c => c.RootId == root.Id);
    }

    public void RemoveRoot(string? rootId)
    {
        var root = Settings.Roots.FirstOrDefault(r => r.Id == rootId)
            ?? throw new IpcException("root_missing", "模型库不存在");
        Settings.Roots.Remove(root);
        // Favorites and recent entries anywhere under the removed root are dropped too; files on
        // disk are not touched.
        Settings.Favorites.RemoveAll(p => IsInside(p, root.Path));
        Settings.Recent.RemoveAll(p => IsInside(p, root.Path));
        _store.Save();
    }

    public CardDto RenameRoot(string? rootId, string name)
    {
        var root = Settings.Roots.FirstOrDefault(r => r.Id == rootId)
            ?? throw new IpcException("root_missing", "模型库不存在");
        name = name.Trim();
        if (name.Length == 0) throw new IpcException("bad_request", "名称不能为空");
        root.Name = name;          // 库名只是一个标签，磁盘上的 root.Path 不变
        _store.Save();
        return Roots().First(c => c.RootId == rootId);
    }

    // ---------------------------------------------------------- path resolution

    /// <summary>根据 rootId 取根；找不到时报"模型库不存在"。</summary>
    public LibraryRoot RootById(string? rootId)
        => Settings.Roots.FirstOrDefault(r => r.Id == rootId)
           ?? throw new IpcException("root_missing", "模型库不存在");

    /// <summary>找出包含给定路径的模型库。落在多个嵌套库时取最深那个。</summary>
    public LibraryRoot? RootOf(string path)
        => Settings.Roots.Where(r => IsInside(path, r.Path))
                .OrderByDescending(r => r.Path.Length)
                .FirstOrDefault();

    // ---------------------------------------------------------- list a folder

    public ListResult List(string? rootId, string? path, bool includeFiles)
    {
        // Throws "root_missing" for an unknown id before any disk access.
        var root = RootById(rootId);

        // A blank path lists the root itself; any other path must resolve inside the chosen root,
        // or "forbidden" is thrown.
        string target = string.IsNullOrWhiteSpace(path) ? root.Path : Path.GetFullPath(path);
        if (!IsInside(target, root.Path)) throw new IpcException("forbidden", "路径不在该模型库内");
        var dir = new DirectoryInfo(target);
        if (!dir.Exists) throw new IpcException("not_found", "文件夹不存在或已被移动");

        var result = new ListResult
        {
            RootId = root.Id, RootName = root.Name, RootPath = root.Path,
            Path = dir.FullName,
        };
        // ParentPath is null at the root, so the UI cannot navigate above it through this result.
        result.ParentPath = string.Equals(dir.FullName.TrimEnd('\\'), root.Path, StringComparison.OrdinalIgnoreCase)
            ? null
            : dir.Parent?.FullName;

        // 自身封面：给"进入后"的标题/环境图用
        result.SelfCoverUrl = FindCover(root, dir)?.Url;

        // Subfolders are added before files, and both share the MaxItems budget of 800.
        foreach (var sub in SafeDirs(dir))
        {
            // Truncated is set only when one more entry turns up after the list is already full.
            if (result.Items.Count >= MaxItems) { result.Truncated = true; break; }
            // The metadata folder is skipped by name, whatever its attributes.
            if (string.Equals(sub.Name, MetaDirName, StringComparison.OrdinalIgnoreCase)) continue;
            result.Items.Add(BuildFolderCard(root, sub));
        }

        // Files are listed only when requested and only if folders left room under the cap.
        if (includeFiles && result.Items.Count < MaxItems)
        {
            foreach (var f in SafeFiles(dir))
            {
                if (result.Items.Count >= MaxItems) { result.Truncated = true; break; }
                result.Items.Add(BuildFileCard(root, f));
            }
        }

        // 近期
        Settings.Recent.RemoveAll(p => string.Equals(p, dir.FullName, StringComparison.OrdinalIgnoreCase));
        // Each listed folder moves to the front of Recent; a case-insensitive duplicate is removed
        // first, and the list is capped at 24 entries.
        Settings.Recent.Insert(0, dir.FullName);
        if (Settings.Recent.Count > 24) Settings.Recent.RemoveRange(24, Settings.Recent.Count - 24);
        _store.Save();

        return result;
    }

    private CardDto BuildFolderCard(LibraryRoot root, DirectoryInfo sub)
    {
        // Each folder card reads its meta.json twice (once here and once inside FindCover) and
        // counts its first-level folders and files, so cost grows with the number of subfolders
        // listed.
        var cover = FindCover(root, sub);
        var meta = ReadMeta(sub.FullName);
        return new CardDto
        {
            Kind = "folder",
            Name = sub.Name,
            Path = sub.FullName,
            RootId = root.Id,
            Rel = Path.GetRelativePath(root.Path, sub.FullName),
            Mtime = ToMs(sub.LastWriteTimeUtc),
            CoverUrl = cover?.Url,
            CoverKind = cover?.Kind ?? "none",
            ChildFolders = CountDirs(sub),
            FileCount = CountFiles(sub),
            Favorite = Settings.Favorites.Contains(sub.FullName, StringComparer.OrdinalIgnoreCase),
            Tags = meta?.Tags ?? new List<string>(),
            TagCount = meta?.Tags.Count ?? 0,
            Note = meta?.Note,
        };
    }

    private CardDto BuildFileCard(LibraryRoot root, FileInfo file)
    {
        string ext = file.Extension.ToLowerInvariant();
        string kind = FileTypes.KindOf(ext);
        // Any file whose extension FileTypes accepts as a cover gets its own image URL; other
        // files get no cover URL and CoverKind "none".
        string? cover = FileTypes.CanBeCover(ext) ? _hosts.Url(root.Path, file.FullName, file.LastWriteTimeUtc) : null;
        return new CardDto
        {
            Kind = "file",
            Name = file.Name,
            Path = file.FullName,
            RootId = root.Id,
            Rel = Path.GetRelativePath(root.Path, file.FullName),
            Mtime = ToMs(file.LastWriteTimeUtc),
            Size = file.Length,
            Ext = ext.TrimStart('.'),
            FileKind = kind,
            CoverUrl = cover,
            CoverKind = FileTypes.CanBeCover(ext) ? "auto" : "none",
            Favorite = Settings.Favorites.Contains(file.FullName, StringComparer.OrdinalIgnoreCase),
        };
    }

    // ---------------------------------------------------------- per-folder stats (lazy)

    public Dictionary<string, StatsDto> Stats(IEnumerable<string?> paths)
    {
        // 递归统计代价不低，这里做有上限的并行计算并对单次数量设防。
        var result = new System.Collections.Concurrent.ConcurrentDictionary<string, StatsDto>(StringComparer.OrdinalIgnoreCase);
        // Blank entries are dropped, duplicates are merged ignoring case, and at most 1200 paths
        // are processed per call.
        var queue = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(1200).ToList();
        // Parallelism is half the processor count clamped to 2..6: 8 cores give 4 workers, 2 cores
        // give 2, and 16 cores give 6.
        Parallel.ForEach(queue,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, 6) },
            p => result[p!] = CalcStats(p!));
        return result.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static StatsDto CalcStats(string path)
    {
        var stats = new StatsDto();
        try
        {
            // A file path counts as one file with its own size and kind, so both files and folders
            // can be sent in one request.
            if (File.Exists(path))
            {
                var f = new FileInfo(path);
                stats.Files = 1; stats.Bytes = f.Length;
                string k = FileTypes.KindOf(f.Extension);
                if (k == "model") stats.Models++;
                if (k == "texture") stats.Textures++;
                return stats;
            }
            // A path that is neither a file nor a folder returns all-zero stats rather than
            // failing.
            if (!Directory.Exists(path)) return stats;

            // Unlike SafeFiles, this walk also skips Hidden entries, so a .fbxmanage folder that
            // EnsureMetaDir managed to hide is not counted, and the walk stops 32 levels deep.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System, MaxRecursionDepth = 32 };
            int seen = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", opts))
            {
                // The counter is increased before the check, so 50,000 files are counted and the
                // 50,001st sets Truncated.
                if (++seen > 50_000) { stats.Truncated = true; break; }
                stats.Files++;
                // A file that vanishes or cannot be read still counts toward Files but adds no
                // bytes.
                try { stats.Bytes += new FileInfo(file).Length; } catch { }
                string k = FileTypes.KindOf(Path.GetExtension(file));
                if (k == "model") stats.Models++;
                else if (k == "texture") stats.Textures++;
            }
        }
        catch { }
        // Any error during enumeration returns whatever was counted up to that point.
        return stats;
    }

    // ---------------------------------------------------------- covers & meta  (每个文件夹一份，彼此独立)

    /// <summary>封面的置顶语义：显式设置 > .fbxmanage/cover.* > 自动按目录内最大的图推断。与 FindCover 的取值顺序对齐。</summary>
    public CardDto SetCover(string folderPath, string? imagePath)
    {
        var root = RootOf(folderPath) ?? throw new IpcException("forbidden", "该文件夹不属于任何模型库");
        if (!Directory.Exists(folderPath)) throw new IpcException("not_found", "文件夹不存在");

        // Only a null image path opens the picker; a blank string goes straight to "cancelled".
        imagePath ??= ShellOps.PickImage("选择封面图片");
        if (string.IsNullOrWhiteSpace(imagePath)) throw new IpcException("cancelled", "已取消");
        if (!File.Exists(imagePath)) throw new IpcException("not_found", "图片不存在");

        string ext = Path.GetExtension(imagePath).ToLowerInvariant();
        if (!FileTypes.CanBeCover(ext)) throw new IpcException("unsupported_image", "封面仅支持 jpg / png / webp / bmp / gif");

        // Every old cover.* copy is deleted before the new one is written, so step 2 of FindCover
        // can only ever find one file.
        string meta = EnsureMetaDir(folderPath);
        // 清掉旧封面，避免同目录下并存多种后缀却由谁说了算不清楚
        foreach (var old in FileTypes.CoverExtensions)
        {
            string p = Path.Combine(meta, "cover" + old);
            if (File.Exists(p)) { try { File.Delete(p); } catch { } }
        }
        string name = "cover" + ext;
        // The image is copied in as cover plus its lowercase extension, for example "cover.png";
        // the source file stays where it is.
        File.Copy(imagePath, Path.Combine(meta, name), overwrite: true);

        // The file name is also stored in meta.json, which is the first thing FindCover checks.
        var m = ReadMeta(folderPath) ?? new FolderMeta();
        m.Cover = name;
        WriteMeta(folderPath, m);
        return BuildFolderCard(root, new DirectoryInfo(folderPath));
    }

    /// <summary>清除显式封面，回退到按目录内图片自动推断。</summary>
    public CardDto ClearCover(string folderPath)
    {
        var root = RootOf(folderPath) ?? throw new IpcException("forbidden", "该文件夹不属于任何模型库");
        // The metadata folder is not created here; when it is missing, the deletes simply find
        // nothing.
        string meta = Path.Combine(folderPath, MetaDirName);
        foreach (var ext in FileTypes.CoverExtensions)
        {
            string p = Path.Combine(meta, "cover" + ext);
            if (File.Exists(p)) { try { File.Delete(p); } catch { } }
        }
        var m = ReadMeta(folderPath);
        // When no meta.json exists, there is nothing to rewrite, and the folder falls back to the
        // auto cover.
        if (m is not null) { m.Cover = null; WriteMeta(folderPath, m); }
        return BuildFolderCard(root, new DirectoryInfo(folderPath));
    }

    // ---------------------------------------------------------- folder CRUD (跨文件夹 / 跨库)

    public CardDto CreateFolder(string? parentPath, string? name)
    {
        // A null parent becomes "", which IsInside rejects, so the "forbidden" error covers null
        // input too.
        var root = RootOf(parentPath ?? "") ?? throw new IpcException("forbidden", "该文件夹不属于任何模型库");
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new IpcException("bad_request", "名称不能为空");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IpcException("bad_request", "名称包含非法字符");
        // The name has already been checked against invalid file-name characters, so it cannot add
        // separators and leave the parent.
        string dest = Path.Combine(parentPath!, name);
        if (Directory.Exists(dest) || File.Exists(dest)) throw new IpcException("exists", "同名文件夹已存在");
        return BuildFolderCard(root, Directory.CreateDirectory(dest));
    }

    public CardDto Rename(string? path, string? newName)
    {
        var root = RootOf(path ?? "") ?? throw new IpcException("forbidden", "该路径不属于任何模型库");
        newName = (newName ?? "").Trim();
        if (newName.Length == 0) throw new IpcException("bad_request", "名称不能为空");
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IpcException("bad_request", "名称包含非法字符");

        if (Directory.Exists(path))
        {
            // Renaming needs a parent folder; a drive root has none and raises "bad_request".
            string parent = Directory.GetParent(path)?.FullName ?? throw new IpcException("bad_request", "无法重命名根目录");
            string dest = Path.Combine(parent, newName);
            // The check ignores case, so a case-only rename of a folder returns the current card
            // without moving anything.
            if (string.Equals(dest, path, StringComparison.OrdinalIgnoreCase)) return BuildFolderCard(root, new DirectoryInfo(path));
            if (Directory.Exists(dest) || File.Exists(dest)) throw new IpcException("exists", "同名文件夹已存在");
            Directory.Move(path, dest);
            return BuildFolderCard(root, new DirectoryInfo(dest));
        }
        if (File.Exists(path))
        {
            // For files, the new name is joined onto the file's own folder, so the file stays in
            // the same directory.
            string dest = Path.Combine(Path.GetDirectoryName(path)!, newName);
            if (Directory.Exists(dest) || File.Exists(dest)) throw new IpcException("exists", "同名文件已存在");
            File.Move(path, dest);
            return BuildFileCard(root, new FileInfo(dest));
        }
        throw new IpcException("not_found", "路径不存在");
    }

    public void Delete(string? path)
    {
        var root = RootOf(path ?? "") ?? throw new IpcException("forbidden", "该路径不属于任何模型库");
        // The library root itself cannot be deleted here; only trailing backslashes are trimmed
        // before the comparison.
        if (string.Equals(path!.TrimEnd('\\'), root.Path, StringComparison.OrdinalIgnoreCase))
            throw new IpcException("forbidden", "不能删除模型库根目录，请先在设置里移除");
        // Deletion is handed to ShellOps.MoveToRecycleBin; settings are updated only after that
        // call returns.
        ShellOps.MoveToRecycleBin(path);
        // Only the exact path is removed from Favorites and Recent; entries beneath it remain but
        // are skipped later, because Describe returns null for paths that no longer exist.
        Settings.Favorites.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Settings.Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _store.Save();
    }

    // ---------------------------------------------------------- favorites / tags / notes

    public bool ToggleFavorite(string? path)
    {
        // Matching ignores case; the return value is the new state, true when the path was just
        // added.
        var existing = Settings.Favorites.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) { Settings.Favorites.RemoveAt(existing); _store.Save(); return false; }
        Settings.Favorites.Add(path!);
        _store.Save();
        return true;
    }

    /// <summary>收藏清单展开为可用卡片（跳过已不存在的项）。</summary>
    public List<CardDto> Favorites()
    {
        var list = new List<CardDto>();
        // The list is copied first, so later changes to settings do not affect this loop; entries
        // outside every root or missing on disk are skipped.
        foreach (var p in Settings.Favorites.ToList())
        {
            var c = Describe(p);
            if (c is null) continue;
            c.Favorite = true;
            list.Add(c);
        }
        return list;
    }

    public List<CardDto> Recent()
    {
        var list = new List<CardDto>();
        // Keeps Recent's order, newest first, and drops entries that no longer resolve.
        foreach (var p in Settings.Recent.ToList())
        {
            var c = Describe(p);
            if (c is not null) list.Add(c);
        }
        return list;
    }

    public CardDto? Describe(string path)
    {
        var root = RootOf(path);
        // Paths outside every configured root yield null, which Favorites and Recent use to skip
        // stale entries.
        if (root is null) return null;
        if (Directory.Exists(path))
        {
            var c = BuildFolderCard(root, new DirectoryInfo(path));
            // 根也用它自己，列表里会作"根"处理
            if (string.Equals(path.TrimEnd('\\'), root.Path, StringComparison.OrdinalIgnoreCase)) { c.Kind = "root"; c.Name = root.Name; }
            return c;
        }
        if (File.Exists(path)) return BuildFileCard(root, new FileInfo(path));
        return null;
    }

    public CardDto SaveMeta(string path, List<string>? tags, string? note)
    {
        var root = RootOf(path) ?? throw new IpcException("forbidden", "该路径不属于任何模型库");
        if (!Directory.Exists(path)) throw new IpcException("not_found", "只有文件夹支持标签与备注");

        var meta = ReadMeta(path) ?? new FolderMeta();
        // Tags are trimmed, empty ones and ones over 24 characters are dropped, duplicates are
        // merged ignoring case, and at most 12 are kept: [" a ", "A", ""] becomes ["a"].
        meta.Tags = tags!
            .Select(t => (t ?? "").Trim())
            .Where(t => t.Length > 0 && t.Length <= 24)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
        meta.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        WriteMeta(path, meta);
        // Each saved tag is added to the global Settings.Tags list unless it is already there in
        // some letter case.
        foreach (var t in meta.Tags)
            if (!Settings.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)) Settings.Tags.Add(t);
        _store.Save();
        return BuildFolderCard(root, new DirectoryInfo(path));
    }

    public FolderMeta? ReadMeta(string folderPath)
    {
        try
        {
            string file = Path.Combine(folderPath, MetaDirName, MetaFileName);
            if (!File.Exists(file)) return null;
            // A missing, unreadable or malformed meta.json all return null, so callers treat the
            // folder as having no metadata.
            return System.Text.Json.JsonSerializer.Deserialize<FolderMeta>(File.ReadAllText(file), Json.Options);
        }
        catch { return null; }
    }

    /// <summary>从所有模型库里把这个标签摘掉。标签是库级的：从哪里改都是全局生效。</summary>
    public TagOpDto DeleteTag(string tag)
    {
        tag = (tag ?? "").Trim();
        if (tag.Length == 0) throw new IpcException("invalid", "标签不能为空");
        int affected = 0;
        foreach (var (file, meta) in EnumerateMetas())
        {
            // Only files that actually contained the tag, in any letter case, are rewritten and
            // counted in Affected.
            if (meta.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) == 0) continue;
            SaveMetaFile(file, meta);
            affected++;
        }
        // The tag is removed from the global list even when no folder held it.
        Settings.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        _store.Save();
        return new TagOpDto { Affected = affected, Tags = Settings.Tags.ToList() };
    }

    /// <summary>
    /// 把一个标签改名。按大小写变体的改名不算冲突，这是常见需求（例如把 "ui" 改成 "UI"）。
    /// 同一文件夹里已经同时有旧名和新名时，只保留一个。
    /// </summary>
    public TagOpDto RenameTag(string tag, string newName)
    {
        tag = (tag ?? "").Trim();
        newName = (newName ?? "").Trim();
        if (newName.Length == 0) throw new IpcException("invalid", "新名称不能为空");
        if (newName.Length > 24) throw new IpcException("invalid", "标签最多 24 个字");
        // The comparison is case-sensitive, so "ui" to "UI" is treated as a real rename while
        // renaming a tag to itself changes nothing.
        if (string.Equals(tag, newName, StringComparison.Ordinal))
            return new TagOpDto { Affected = 0, Tags = Settings.Tags.ToList() };

        int affected = 0;
        foreach (var (file, meta) in EnumerateMetas())
        {
            if (!meta.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) continue;
            // All case variants of the old name are removed first; a folder with ["ui","UI"]
            // renamed to "UI" ends with ["UI"].
            meta.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            // The new name goes to the front unless the folder already has it in some letter case:
            // ["ui","x"] becomes ["UI","x"].
            if (!meta.Tags.Contains(newName, StringComparer.OrdinalIgnoreCase)) meta.Tags.Insert(0, newName);
            SaveMetaFile(file, meta);
            affected++;
        }
        Settings.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        if (!Settings.Tags.Contains(newName, StringComparer.OrdinalIgnoreCase)) Settings.Tags.Add(newName);
        _store.Save();
        return new TagOpDto { Affected = affected, Tags = Settings.Tags.ToList() };
    }

    /// <summary>枚举所有模型库里的每一份 meta.json（跳过系统目录与元数据目录本身）。</summary>
    private List<(string file, FolderMeta meta)> EnumerateMetas()
    {
        var list = new List<(string, FolderMeta)>();
        foreach (var r in Settings.Roots)
        {
            if (!Directory.Exists(r.Path)) continue;
            // Depth-first walk with an explicit stack, so deep trees cannot overflow the call
            // stack.
            var st = new Stack<string>();
            st.Push(r.Path);
            int guard = 0;
            // At most 100,000 folders are popped per root; past that, the remaining folders of
            // that root are not visited.
            while (st.Count > 0 && guard++ < 100_000)
            {
                string cur = st.Pop();
                string p = Path.Combine(cur, MetaDirName, MetaFileName);
                if (File.Exists(p))
                {
                    try
                    {
                        var m = System.Text.Json.JsonSerializer.Deserialize<FolderMeta>(File.ReadAllText(p), Json.Options);
                        if (m is not null) list.Add((p, m));
                    }
                    catch (Exception ex) { AppPaths.Log($"读取 meta 失败（{p}）: {ex.Message}"); }
                }
                try
                {
                    foreach (var d in Directory.EnumerateDirectories(cur, "*", new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System,
                        RecurseSubdirectories = false,
                    }))
                    {
                        // Metadata folders are never descended into; folders with the System
                        // attribute or no access are skipped by the enumeration options.
                        if (!string.Equals(Path.GetFileName(d), MetaDirName, StringComparison.OrdinalIgnoreCase)) st.Push(d);
                    }
                }
                catch { }
            }
        }
        return list;
    }

    private static void SaveMetaFile(string file, FolderMeta meta)
    {
        // Write failures are logged and swallowed, so tag operations still count the folder as
        // affected.
        try { File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(meta, Json.Pretty)); }
        catch (Exception ex) { AppPaths.Log($"写入 meta 失败: {ex.Message}"); }
    }

    private void WriteMeta(string folderPath, FolderMeta meta)
    {
        // Creates the hidden metadata folder on demand before writing; failures are only logged.
        try { File.WriteAllText(Path.Combine(EnsureMetaDir(folderPath), MetaFileName), System.Text.Json.JsonSerializer.Serialize(meta, Json.Pretty)); }
        catch (Exception ex) { AppPaths.Log($"写入 meta 失败: {ex.Message}"); }
    }

    private static string EnsureMetaDir(string folderPath)
    {
        var dir = new DirectoryInfo(Path.Combine(folderPath, MetaDirName));
        // Create does nothing when the folder already exists, so repeated calls are harmless.
        dir.Create();
        // Hiding is best effort; if it fails, the folder stays visible, and CalcStats will then
        // count its files.
        try { dir.Attributes |= FileAttributes.Hidden; } catch { }
        return dir.FullName;
    }

    /// <summary>
    /// 解析文件夹封面。顺序（置顶语义）：
    /// 1) 元数据里显式设定的封面
    /// 2) .fbxmanage/cover.* （在磁盘上的显式封面）
    /// 3) 目录第一层里最大的图片（至少 8 KB）
    /// </summary>
    private (string Url, string Kind)? FindCover(LibraryRoot root, DirectoryInfo dir)
    {
        var meta = Path.Combine(dir.FullName, MetaDirName);
        var m = ReadMeta(dir.FullName);
        // Step 1: a cover name stored in meta.json, used only if that file still exists in the
        // metadata folder.
        if (!string.IsNullOrWhiteSpace(m?.Cover))
        {
            var p = Path.Combine(meta, m.Cover);
            if (File.Exists(p)) return (_hosts.Url(root.Path, p, File.GetLastWriteTimeUtc(p)), "custom");
        }
        if (Directory.Exists(meta))
        {
            // Step 2: the first cover.* file found, checked in the order of
            // FileTypes.CoverExtensions.
            foreach (var e in FileTypes.CoverExtensions)
            {
                var p = Path.Combine(meta, "cover" + e);
                if (File.Exists(p)) return (_hosts.Url(root.Path, p, File.GetLastWriteTimeUtc(p)), "custom");
            }
        }
        FileInfo? best = null;
        foreach (var f in SafeFiles(dir))
        {
            // Step 3: only first-level images of at least 8 × 1024 = 8192 bytes are considered,
            // which skips tiny icons.
            if (FileTypes.CanBeCover(f.Extension) && f.Length >= 8 * 1024)
            {
                // A strictly-greater test keeps the first-enumerated file when sizes tie.
                if (best is null || f.Length > best.Length) best = f;
            }
        }
        if (best is not null) return (_hosts.Url(root.Path, best.FullName, best.LastWriteTimeUtc), "auto");
        return null;
    }

    // ---------------------------------------------------------- low-level safe helpers

    /// <summary>
    /// 仅枚举第一层子目录，跳过带系统属性的目录与无权访问的目录。
    /// 单条路径的枚举失败不能拖垮整个模型库扫描。
    /// </summary>
    private static IEnumerable<DirectoryInfo> SafeDirs(DirectoryInfo dir)
    {
        try
        {
            // Enumeration is lazy, so errors that happen during iteration are not caught by this
            // try; only errors from starting the enumeration are.
            return dir.EnumerateDirectories("*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System,
                RecurseSubdirectories = false,
            });
        }
        catch { return Array.Empty<DirectoryInfo>(); }
    }

    /// <summary>同 <see cref="SafeDirs"/>，仅文件。</summary>
    private static IEnumerable<FileInfo> SafeFiles(DirectoryInfo dir)
    {
        try
        {
            return dir.EnumerateFiles("*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System,
                RecurseSubdirectories = false,
            });
        }
        catch { return Array.Empty<FileInfo>(); }
    }

    private static int CountDirs(DirectoryInfo dir)
    {
        // Counts only the first level (the options default to no recursion) and excludes the
        // metadata folder by name.
        try { return dir.EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System }).Count(d => !string.Equals(d.Name, MetaDirName, StringComparison.OrdinalIgnoreCase)); }
        catch { return 0; }
    }

    private static int CountFiles(DirectoryInfo dir)
    {
        // Counts only first-level files, including hidden ones, because only System files are
        // skipped.
        try { return dir.EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System }).Count(); }
        catch { return 0; }
    }

    // ---------------------------------------------------------- small helpers

    /// <summary>给出的 path（相对或绝对、文件或文件夹）是否落在 rootPath 之内（含==）。</summary>
    public static bool IsInside(string path, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(rootPath)) return false;
        // Both sides are made absolute and stripped of trailing separators, so "D:\Lib\" and
        // "D:\Lib" compare equal.
        string full = Path.GetFullPath(path).TrimEnd('\\', '/');
        string root = Path.GetFullPath(rootPath).TrimEnd('\\', '/');
        // Requiring a separator after the root stops prefix matches: "D:\Library\x" is not inside
        // "D:\Lib", while "D:\Lib\x" is.
        return full.Equals(root, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SpecifyKind marks the value as UTC, so DateTimeOffset applies no local offset before
    /// converting to Unix milliseconds.
    /// </summary>
    private static long ToMs(DateTime utc)
        => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}

using System.Text.Json;
using FBXManage.Core;

namespace FBXManage.Tests;

public class LibraryTests
{
    private static List<string> Names(JsonElement items)
        => items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToList();

    [Fact]
    public void Roots_AddTwiceRenameAndRemoveDropsFavoritesAndRecent()
    {
        using var h = new Harness();
        var id = h.AddRoot();
        var lib = Path.Combine(h.Dir, "lib");
        Assert.Equal(id, h.Send("library.addRoot", new { path = lib + "/" }).GetProperty("rootId").GetString());
        Assert.Equal("not_found", h.Fail("library.addRoot", new { path = Path.Combine(h.Dir, "none") }));

        var renamed = h.Send("library.renameRoot", new { rootId = id, name = " 角色 " });
        Assert.Equal("角色", renamed.GetProperty("name").GetString());
        Assert.Equal(lib, renamed.GetProperty("path").GetString());

        var pack = h.Folder("lib", "pack");
        h.Send("fs.favorite", new { path = pack });
        h.Send("library.list", new { rootId = id, path = pack });
        var other = h.AddRoot("other");
        h.Send("fs.favorite", new { path = h.Folder("other", "keep") });

        h.Send("library.removeRoot", new { rootId = id });
        Assert.Equal(other, Assert.Single(h.Send("library.roots").EnumerateArray()).GetProperty("rootId").GetString());
        var settings = new SettingsStore(h.SettingsFile).Settings;
        Assert.Equal([Path.Combine(h.Dir, "other", "keep")], settings.Favorites);
        Assert.Empty(settings.Recent);
    }

    [Fact]
    public void List_GivesCardsOfFoldersAndFilesInsideTheRoot()
    {
        using var h = new Harness();
        var id = h.AddRoot();
        var pack = h.Folder("lib", "pack");
        h.Folder("lib", "pack", "sub");
        h.Folder("lib", "pack", ".fbxmanage");
        h.File(10, "lib", "pack", "hero.FBX");

        var list = h.Send("library.list", new { rootId = id, path = pack });
        Assert.Equal(["sub", "hero.FBX"], Names(list.GetProperty("items")));
        var file = list.GetProperty("items")[1];
        Assert.Equal("file", file.GetProperty("kind").GetString());
        Assert.Equal("fbx", file.GetProperty("ext").GetString());
        Assert.Equal("model", file.GetProperty("fileKind").GetString());
        Assert.Equal(Path.Combine(h.Dir, "lib"), list.GetProperty("parentPath").GetString());

        var top = h.Send("library.list", new { rootId = id, includeFiles = false });
        Assert.Equal(JsonValueKind.Null, top.GetProperty("parentPath").ValueKind);
        var card = Assert.Single(top.GetProperty("items").EnumerateArray());
        Assert.Equal(1, card.GetProperty("childFolders").GetInt32());
        Assert.Equal(1, card.GetProperty("fileCount").GetInt32());

        Assert.Equal("forbidden", h.Fail("library.list", new { rootId = id, path = h.Dir }));
        Assert.Equal("not_found", h.Fail("library.list", new { rootId = id, path = Path.Combine(pack, "gone") }));

        var recent = h.Send("library.recent").EnumerateArray().Select(c => c.GetProperty("path").GetString()).ToList();
        Assert.Equal([Path.Combine(h.Dir, "lib"), pack], recent);
        var overview = h.Send("library.overview");
        Assert.Single(overview.GetProperty("roots").EnumerateArray());
        Assert.Equal(2, overview.GetProperty("recent").GetArrayLength());
    }

    [Fact]
    public void Stats_CountsFilesModelsTexturesAndBytesRecursively()
    {
        using var h = new Harness();
        h.AddRoot();
        var pack = h.Folder("lib", "pack");
        h.File(100, "lib", "pack", "a.obj");
        h.File(50, "lib", "pack", "deep", "b.tga");
        h.File(5, "lib", "pack", "deep", "readme.txt");
        var single = h.File(7, "lib", "c.glb");

        var stats = h.Send("library.stats", new { paths = new[] { pack, single } });
        var p = stats.GetProperty(pack);
        Assert.Equal(3, p.GetProperty("files").GetInt32());
        Assert.Equal(1, p.GetProperty("models").GetInt32());
        Assert.Equal(1, p.GetProperty("textures").GetInt32());
        Assert.Equal(155, p.GetProperty("bytes").GetInt64());
        Assert.Equal(1, stats.GetProperty(single).GetProperty("models").GetInt32());
    }

    [Fact]
    public void DescribeAndFavorites()
    {
        using var h = new Harness();
        h.AddRoot();
        var lib = Path.Combine(h.Dir, "lib");
        var pack = h.Folder("lib", "pack");
        var file = h.File(3, "lib", "pack", "x.png");

        Assert.Equal("root", h.Send("library.describe", new { path = lib }).GetProperty("kind").GetString());
        Assert.Equal("texture", h.Send("library.describe", new { path = file }).GetProperty("fileKind").GetString());
        Assert.Equal(JsonValueKind.Null, h.Send("library.describe", new { path = h.Dir }).ValueKind);

        Assert.True(h.Send("fs.favorite", new { path = pack }).GetProperty("favorite").GetBoolean());
        Assert.True(h.Send("library.describe", new { path = pack }).GetProperty("favorite").GetBoolean());
        Assert.True(h.Send("fs.favorite", new { path = file }).GetProperty("favorite").GetBoolean());
        Assert.Equal(["pack", "x.png"], Names(h.Send("library.favorites")));
        Assert.False(h.Send("fs.favorite", new { path = pack }).GetProperty("favorite").GetBoolean());
        Assert.Equal(["x.png"], Names(h.Send("library.favorites")));
    }

    [Fact]
    public void Covers_AutoSetAndClear()
    {
        using var h = new Harness();
        var id = h.AddRoot();
        var lib = Path.Combine(h.Dir, "lib");
        var pack = h.Folder("lib", "pack");
        h.File(9000, "lib", "pack", "small.png");
        h.File(20000, "lib", "pack", "big shot.jpg");
        h.File(30000, "lib", "pack", "huge.tga");
        h.File(100, "lib", "icons", "tiny.png");

        var items = h.Send("library.list", new { rootId = id }).GetProperty("items").EnumerateArray()
            .ToDictionary(i => i.GetProperty("name").GetString()!);
        Assert.Equal("none", items["icons"].GetProperty("coverKind").GetString());
        var auto = items["pack"];
        Assert.Equal("auto", auto.GetProperty("coverKind").GetString());
        var url = auto.GetProperty("coverUrl").GetString()!;
        var host = new Uri(url).Host;
        Assert.StartsWith($"http://{host}/pack/big%20shot.jpg?v=", url);
        Assert.Equal(host, new Uri(h.Hosts.Url(lib.ToUpperInvariant(), lib, DateTime.UtcNow)).Host);
        Assert.NotEqual(host, new Uri(h.Hosts.Url(h.Dir, h.Dir, DateTime.UtcNow)).Host);

        var image = h.File(10, "elsewhere", "poster.PNG");
        Assert.Equal("unsupported_image", h.Fail("cover.set", new { path = pack, imagePath = h.File(10, "a.txt") }));
        var set = h.Send("cover.set", new { path = pack, imagePath = image });
        Assert.Equal("custom", set.GetProperty("coverKind").GetString());
        Assert.StartsWith($"http://{host}/pack/.fbxmanage/cover.png?v=", set.GetProperty("coverUrl").GetString());
        Assert.True(File.Exists(Path.Combine(pack, ".fbxmanage", "cover.png")));

        var cleared = h.Send("cover.clear", new { path = pack });
        Assert.Equal(url, cleared.GetProperty("coverUrl").GetString());
        Assert.False(File.Exists(Path.Combine(pack, ".fbxmanage", "cover.png")));
    }

    [Fact]
    public void Tags_SaveRenameAndDeleteAcrossFolders()
    {
        using var h = new Harness();
        h.AddRoot();
        var a = h.Folder("lib", "a");
        var b = h.Folder("lib", "deep", "b");

        var saved = h.Send("meta.save", new { path = a, tags = new[] { " ui ", "UI", "car", "" }, note = " 备注 " });
        Assert.Equal(["ui", "car"], saved.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("备注", saved.GetProperty("note").GetString());
        h.Send("meta.save", new { path = b, tags = new[] { "car" } });
        Assert.Equal(["ui", "car"], h.Send("settings.get").GetProperty("tags").EnumerateArray().Select(t => t.GetString()));

        var renamed = h.Send("library.tagRename", new { tag = "car", name = "vehicle" });
        Assert.Equal(2, renamed.GetProperty("affected").GetInt32());
        var meta = JsonSerializer.Deserialize<FolderMeta>(File.ReadAllText(Path.Combine(b, ".fbxmanage", "meta.json")), Json.Options)!;
        Assert.Equal(["vehicle"], meta.Tags);

        var deleted = h.Send("library.tagDelete", new { tag = "VEHICLE" });
        Assert.Equal(2, deleted.GetProperty("affected").GetInt32());
        Assert.Equal(["ui"], h.Send("library.describe", new { path = a }).GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(["tags.changed", "tags.changed"], h.Pushed.Select(p => p.Event));
        Assert.Equal("[\"ui\"]", h.Pushed[1].Data);
    }

    [Fact]
    public void CreateRenameAndDeleteGuards()
    {
        using var h = new Harness();
        h.AddRoot();
        var lib = Path.Combine(h.Dir, "lib");

        var created = h.Send("fs.createFolder", new { parentPath = lib, name = "新建" });
        Assert.Equal(Path.Combine(lib, "新建"), created.GetProperty("path").GetString());
        Assert.Equal("exists", h.Fail("fs.createFolder", new { parentPath = lib, name = "新建" }));
        Assert.Equal("forbidden", h.Fail("fs.createFolder", new { parentPath = h.Dir, name = "x" }));

        var renamed = h.Send("fs.rename", new { path = Path.Combine(lib, "新建"), name = "角色" });
        Assert.True(Directory.Exists(renamed.GetProperty("path").GetString()));
        var file = h.File(1, "lib", "a.fbx");
        Assert.Equal("file", h.Send("fs.rename", new { path = file, name = "b.fbx" }).GetProperty("kind").GetString());
        Assert.True(File.Exists(Path.Combine(lib, "b.fbx")));
        Assert.Equal("not_found", h.Fail("fs.rename", new { path = file, name = "c.fbx" }));

        Assert.Equal("forbidden", h.Fail("fs.delete", new { path = lib }));
        Assert.True(Directory.Exists(lib));
    }
}

using FBXManage.Core;

namespace FBXManage.Tests;

public class RouterTests
{
    [Fact]
    public void AppInfo_ReportsVersionAndCommandCount()
    {
        using var h = new Harness();
        var info = h.Send("app.info");
        Assert.Equal("0.1.0", info.GetProperty("version").GetString());
        Assert.Equal(h.Router.Commands.Count, info.GetProperty("commands").GetInt32());
        Assert.Contains("fs.reveal", h.Router.Commands);
    }

    [Fact]
    public void Settings_UpdateIsSavedToFileAndPushed()
    {
        using var h = new Harness();
        var before = h.Send("settings.get");
        Assert.Equal("name", before.GetProperty("sort").GetString());
        Assert.True(before.GetProperty("showFiles").GetBoolean());

        h.Send("settings.update", new { sort = "mtime", showFiles = false });

        var after = h.Send("settings.get");
        Assert.Equal("mtime", after.GetProperty("sort").GetString());
        Assert.Equal("grid", after.GetProperty("view").GetString());
        Assert.False(after.GetProperty("showFiles").GetBoolean());
        var reloaded = new SettingsStore(h.SettingsFile).Settings;
        Assert.Equal("mtime", reloaded.Sort);
        Assert.False(reloaded.ShowFiles);
        var (evt, data) = Assert.Single(h.Pushed);
        Assert.Equal("settings.changed", evt);
        Assert.Contains("\"showFiles\":false", data);
    }

    [Fact]
    public async Task Errors_CarryTheirCode()
    {
        using var h = new Harness();
        Assert.Equal("unknown_command", h.Fail("library.nope"));
        Assert.Equal("bad_request", h.Fail("library.renameRoot", new { rootId = "x", name = " " }));
        Assert.Equal("root_missing", h.Fail("library.list", new { rootId = "missing" }));

        string? json = null;
        h.Router.Register("test.crash", _ => throw new InvalidOperationException("boom"));
        await h.Router.HandleAsync("{\"id\":10,\"cmd\":\"test.crash\"}", r => json = r);
        Assert.Equal("{\"id\":10,\"ok\":false,\"error\":{\"code\":\"internal\",\"message\":\"boom\"}}", json);
    }
}

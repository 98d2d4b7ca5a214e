using System.Text.Json;
using FBXManage.Core;
using FBXManage.Features.Library;

namespace FBXManage.Tests;

/// <summary>像 MainWindow 那样把各部分接起来，在临时目录里发送页面的消息。</summary>
public sealed class Harness : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("fbxmanage-").FullName;
    public string SettingsFile => Path.Combine(Dir, "settings.json");
    public WebHostMap Hosts { get; } = new();
    public IpcRouter Router { get; } = new();
    public List<(string Event, string Data)> Pushed { get; } = new();
    private int _id;

    public Harness()
    {
        var store = new SettingsStore(SettingsFile);
        var library = new LibraryService(store, Hosts);
        LibraryCommands.Register(Router, library, store, (e, d) => Pushed.Add((e, JsonSerializer.Serialize(d, Json.Options))));
    }

    /// <summary>发送一条消息，返回整条回复。</summary>
    public JsonElement Reply(string cmd, object? args = null)
    {
        int id = ++_id;
        string? json = null;
        Router.HandleAsync(JsonSerializer.Serialize(new { id, cmd, args }, Json.Options), r => json = r).Wait();
        var reply = JsonDocument.Parse(json!).RootElement;
        Assert.Equal(id, reply.GetProperty("id").GetInt32());
        return reply;
    }

    /// <summary>发送一条应当成功的消息，返回 data。</summary>
    public JsonElement Send(string cmd, object? args = null)
    {
        var reply = Reply(cmd, args);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    /// <summary>发送一条应当失败的消息，返回错误码。</summary>
    public string Fail(string cmd, object? args = null)
    {
        var reply = Reply(cmd, args);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        return reply.GetProperty("error").GetProperty("code").GetString()!;
    }

    public string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([Dir, .. parts])).FullName;

    public string File(long size, params string[] parts)
    {
        var path = Path.Combine([Dir, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    /// <summary>把 lib 文件夹加为模型库，返回 rootId。</summary>
    public string AddRoot(string name = "lib") => Send("library.addRoot", new { path = Folder(name) }).GetProperty("rootId").GetString()!;

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }
}

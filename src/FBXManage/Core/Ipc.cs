/*
 * Routes front-end commands: HandleAsync parses a JSON message, finds the handler registered for
 * its cmd, wraps its args in IpcArgs and sends exactly one serialized reply through the callback.
 * An IpcException becomes an error reply carrying its code, and any other exception is logged and
 * reported as "internal". The message id is echoed back so the page can match replies to requests.
 */
using System.Text.Json;

namespace FBXManage.Core;

/// <summary>前端可见的错误：code 给程序判断，message 直接展示给用户。</summary>
public sealed class IpcException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>一条消息的 args。取值宽松：数字与布尔也能按字符串读出。</summary>
public sealed class IpcArgs(JsonElement args)
{
    /// <summary>
    /// Gives null when args is not an object, e.g. the default element used for a message without
    /// args, or when the property is absent.
    /// </summary>
    private JsonElement? Get(string name)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) ? v : null;

    public string? Str(string name) => Get(name) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString(),
        { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } v => v.GetRawText(),
        _ => null,
    };

    public string ReqString(string name)
    {
        var s = Str(name);
        if (string.IsNullOrWhiteSpace(s)) throw new IpcException("bad_request", $"缺少参数：{name}");
        return s;
    }

    public bool Bool(string name, bool fallback) => Get(name)?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => fallback,
    };

    /// <summary>
    /// Non-string entries are dropped: ["a",1,"b"] yields ["a","b"]; a missing or non-array value
    /// gives an empty list.
    /// </summary>
    public List<string> StrList(string name)
        => Get(name) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : new List<string>();
}

/// <summary>
/// 前端命令表。消息形如 { id, cmd, args }，回复 { id, ok, data } 或 { id, ok:false, error:{ code, message } }。
/// 处理函数在调用线程（即 UI 线程）上执行：弹窗与推送都依赖这一点。
/// </summary>
public sealed class IpcRouter
{
    private readonly Dictionary<string, Func<IpcArgs, object?>> _handlers = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> Commands => _handlers.Keys;

    /// <summary>
    /// Registering a command again replaces its earlier handler.
    /// </summary>
    public void Register(string command, Func<IpcArgs, object?> handler) => _handlers[command] = handler;

    public Task HandleAsync(string json, Action<string> reply)
    {
        JsonElement? id = null;
        string? cmd = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Cloned because the document is disposed when the using block ends, yet the catch
            // blocks still need the id for the error reply.
            if (root.TryGetProperty("id", out var idEl)) id = idEl.Clone();
            cmd = root.TryGetProperty("cmd", out var c) ? c.GetString() : null;
            if (cmd is null || !_handlers.TryGetValue(cmd, out var handler))
                throw new IpcException("unknown_command", $"未知命令：{cmd}");
            // A missing args becomes a default (Undefined) element, which IpcArgs treats as having
            // no properties.
            var args = root.TryGetProperty("args", out var a) ? a.Clone() : default;
            var data = handler(new IpcArgs(args));
            reply(JsonSerializer.Serialize(new { id, ok = true, data }, Json.Options));
        }
        catch (IpcException ex)
        {
            reply(Error(id, ex.Code, ex.Message));
        }
        catch (Exception ex)
        {
            AppPaths.Log($"命令 {cmd} 失败: {ex}");
            reply(Error(id, "internal", ex.Message));
        }
        return Task.CompletedTask;
    }

    private static string Error(JsonElement? id, string code, string message)
        => JsonSerializer.Serialize(new { id, ok = false, error = new { code, message } }, Json.Options);
}

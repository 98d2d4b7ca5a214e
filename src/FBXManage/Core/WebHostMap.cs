/*
 * Turns library files into http URLs on per-root virtual hosts that WebView2 serves from disk. Url
 * assigns hosts lazily, and Attach replays them, so URLs can be issued before the CoreWebView2
 * exists.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace FBXManage.Core;

/// <summary>
/// 让页面能加载模型库里的图片：每个根目录对应一个虚拟主机名，映射到该目录。
/// 附加到 CoreWebView2 之前只发放 URL，附加时再补上之前发出的映射。
/// </summary>
public sealed class WebHostMap
{
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private CoreWebView2? _core;

    public void Attach(CoreWebView2 core)
    {
        _core = core;
        foreach (var (root, host) in _hosts) Map(host, root);
    }

    /// <summary>文件的 URL；带上修改时间，文件一改 URL 就变，避免读到旧缓存。</summary>
    public string Url(string rootPath, string filePath, DateTime mtimeUtc)
    {
        // Normalized so "D:\Lib\" and "d:/lib" resolve to the same key, since the dictionary
        // ignores case.
        string root = Path.GetFullPath(rootPath).TrimEnd('\\', '/');
        if (!_hosts.TryGetValue(root, out var host))
        {
            // The first 6 hash bytes give 12 hex characters, so the host depends only on the
            // lowercased root and stays the same across runs.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(root.ToLowerInvariant()));
            host = "lib-" + Convert.ToHexString(hash, 0, 6).ToLowerInvariant() + ".fbx.local";
            _hosts[root] = host;
            if (_core is not null) Map(host, root);
        }
        // Each segment is escaped on its own, so separators stay '/' while spaces and similar
        // characters are percent-encoded.
        var segments = Path.GetRelativePath(root, Path.GetFullPath(filePath))
            .Split('\\', '/')
            .Where(s => s.Length > 0 && s != ".")
            .Select(Uri.EscapeDataString);
        long version = new DateTimeOffset(DateTime.SpecifyKind(mtimeUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        return $"http://{host}/{string.Join('/', segments)}?v={version}";
    }

    private void Map(string host, string root)
        => _core!.SetVirtualHostNameToFolderMapping(host, root, CoreWebView2HostResourceAccessKind.Allow);
}

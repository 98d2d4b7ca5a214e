/*
 * Resolves where the app keeps per-user data (settings, log, WebView2 cache) under local
 * application data, and where the bundled web UI sits beside the executable. Ensure creates the
 * data folders, and Log appends timestamped lines under one shared lock.
 */
using System.IO;

namespace FBXManage.Core;

/// <summary>程序的数据目录（设置、日志、WebView2 缓存）与界面根目录。</summary>
public static class AppPaths
{
    /// <summary>
    /// Serializes appends so concurrent callers never interleave lines in the log file.
    /// </summary>
    private static readonly object LogLock = new();

    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FBXManage");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string WebViewDataDir => Path.Combine(DataDir, "WebView2");
    public static string WebRoot => Path.Combine(AppContext.BaseDirectory, "wwwroot");
    private static string LogFile => Path.Combine(DataDir, "fbxmanage.log");

    public static void Ensure()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(WebViewDataDir);
    }

    /// <summary>追加一行带时间的日志。写日志失败不能影响功能，所以从不抛出。</summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                // Recreated on every write, so logging still works if Ensure never ran.
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

/*
 * Wraps Windows shell actions: folder and image pickers that return null on cancel, opening a path
 * with its default program, selecting it in Explorer, and sending a file or folder to the Recycle
 * Bin. The path actions first check that the path exists and raise a not_found IpcException
 * otherwise.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace FBXManage.Core;

/// <summary>Windows 外壳操作：选择对话框、默认程序打开、资源管理器定位、移入回收站。须在 UI 线程调用。</summary>
public static class ShellOps
{
    public static string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public static string? PickImage(string title)
    {
        // Builds e.g. "*.jpg;*.jpeg;…" from the cover list, used as both the label and the pattern
        // of a single filter.
        var patterns = string.Join(";", FileTypes.CoverExtensions.Select(e => "*" + e));
        var dialog = new OpenFileDialog { Title = title, Filter = $"图片 ({patterns})|{patterns}" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static void OpenWithDefaultApp(string path)
    {
        RequireExisting(path);
        // UseShellExecute lets the shell pick the program associated with the path.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public static void RevealInExplorer(string path)
    {
        RequireExisting(path);
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    public static void MoveToRecycleBin(string path)
    {
        RequireExisting(path);
        if (Directory.Exists(path))
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        else
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }

    private static void RequireExisting(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) throw new IpcException("not_found", "路径不存在");
    }
}

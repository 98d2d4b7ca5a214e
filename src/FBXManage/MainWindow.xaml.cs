/*
 * Hosts the web interface in a WebView2 control and bridges it to the library code. The
 * constructor builds the settings store, the library service and the command routes, and restores
 * the saved window bounds. On Loaded the title bar is darkened and the browser is started, serving
 * the page from a local folder under a virtual host. Page messages go to the router, whose replies
 * and pushed events return through Reply. A browser process exit relaunches the app in software
 * rendering unless it is already in that mode, and bounds are saved on closing.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using FBXManage.Core;
using FBXManage.Features.Library;
using Microsoft.Web.WebView2.Core;

namespace FBXManage;

public partial class MainWindow : Window
{
    /// <summary>
    /// Virtual host name that the web root folder is mapped to; the start page is loaded from this
    /// host.
    /// </summary>
    private const string AppHost = "app.fbx.local";
    private readonly IpcRouter _router = new();
    private readonly SettingsStore _store;
    private readonly WebHostMap _hosts = new();
    private readonly LibraryService _library;
    /// <summary>
    /// Set on the first restart attempt so repeated process failures do not launch several copies.
    /// </summary>
    private bool _restarting;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeLegacy = 19;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    /// <summary>
    /// Directories are ensured before the settings file is read, and routes are registered before
    /// the page can send its first message. Bounds are restored here so they apply before the
    /// window is first shown.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        AppPaths.Ensure();
        _store = new SettingsStore(AppPaths.SettingsFile);
        _library = new LibraryService(_store, _hosts);

        LibraryCommands.Register(_router, _library, _store, Push);

        RestoreWindowBounds();
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyDarkTitleBar();
        await InitWebViewAsync();
    }

    private async Task InitWebViewAsync()
    {
        try
        {
            SplashText.Text = "正在启动界面内核…";
            // Setting FBXMANAGE_SOFTWARE_RENDER to 1 adds the GPU-disabling flags. The base flags
            // keep the renderer and its timers running while the window is hidden or covered.
            var softwareRender = Environment.GetEnvironmentVariable("FBXMANAGE_SOFTWARE_RENDER") == "1";
            var flags = "--disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling --disable-features=CalculateNativeWinOcclusion";
            if (softwareRender) flags += " --disable-gpu --disable-gpu-compositing";
            var extra = Environment.GetEnvironmentVariable("FBXMANAGE_BROWSER_ARGS");
            if (!string.IsNullOrWhiteSpace(extra)) flags += " " + extra;

            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = flags
            };
            // Passing null uses the installed runtime; browser user data goes to the app's own
            // data folder.
            var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewDataDir, options);
            await Web.EnsureCoreWebView2Async(environment);
            var core = Web.CoreWebView2;

            Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 7, 7, 10);
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;

            // Every handler below is attached before Navigate, so the first load and the first
            // message are not missed.
            _hosts.Attach(core);
            foreach (var root in _store.Settings.Roots) _hosts.Url(root.Path, root.Path, DateTime.UtcNow);

            core.SetVirtualHostNameToFolderMapping(AppHost, AppPaths.WebRoot, CoreWebView2HostResourceAccessKind.Allow);
            core.ProcessFailed += (_, ev) =>
            {
                AppPaths.Log($"[wv2] ProcessFailed kind={ev.ProcessFailedKind} reason={ev.Reason}");
                if (ev.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) RestartWithSoftwareRendering();
            };
            core.NavigationStarting += (_, ev) => AppPaths.Log($"[wv2] nav start {ev.Uri}");
            core.WebMessageReceived += OnWebMessageAsync;
            core.NavigationCompleted += (_, args) =>
            {
                if (args.IsSuccess) Splash.Visibility = Visibility.Collapsed;
                else SplashText.Text = $"界面加载失败：{args.WebErrorStatus}";
            };

            core.Navigate($"http://{AppHost}/index.html");
        }
        catch (Exception ex)
        {
            AppPaths.Log("初始化 WebView2 失败: " + ex);
            if (ex is WebView2RuntimeNotFoundException)
            {
                SplashText.Text = "缺少 Microsoft Edge WebView2 运行时";
                ShowRuntimeMissingDialog();
            }
            else
            {
                SplashText.Text = "无法启动界面内核\n" + ex.Message;
            }
        }
    }

    /// <summary>
    /// This is an async void event handler, so exceptions are logged here rather than left to reach
    /// the dispatcher handler. Reply is handed to the router as the way to answer.
    /// </summary>
    private async void OnWebMessageAsync(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            await _router.HandleAsync(e.WebMessageAsJson, Reply);
        }
        catch (Exception ex)
        {
            AppPaths.Log("处理前端消息失败: " + ex.Message);
        }
    }

    private void Reply(string json)
    {
        try
        {
            Web.CoreWebView2?.PostWebMessageAsJson(json);
        }
        catch (Exception ex)
        {
            AppPaths.Log("回传消息失败: " + ex.Message);
        }
    }

    private void Push(string eventName, object? data)
    {
        // Events share the reply channel, wrapped as an object with event and data fields and
        // serialized with the shared JSON options.
        Reply(JsonSerializer.Serialize(new { @event = eventName, data }, Json.Options));
    }

    private void ShowRuntimeMissingDialog()
    {
        var go = MessageBox.Show(
            "这台电脑缺少「Microsoft Edge WebView2 运行时」，它是本软件显示界面的必要组件。\n\n" +
            "Windows 11 和新版 Windows 10 一般已自带；如果你的系统没有，点「是」会自动打开官方下载页，装完后重新打开本软件即可。\n\n" +
            "是否现在打开下载页面？",
            "FBX Manage · 缺少运行组件", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (go == MessageBoxResult.Yes)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppPaths.Log("打开 WebView2 下载页失败: " + ex.Message);
                MessageBox.Show("https://go.microsoft.com/fwlink/p/?LinkId=2124703", "请手动访问该地址下载", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    private void RestartWithSoftwareRendering()
    {
        if (_restarting) return;
        _restarting = true;
        try
        {
            // Already being in software mode means the fallback also failed, so only a message is
            // shown instead of relaunching again.
            if (Environment.GetEnvironmentVariable("FBXMANAGE_SOFTWARE_RENDER") == "1")
            {
                Splash.Visibility = Visibility.Visible;
                SplashText.Text = "界面渲染失败，请更新显卡驱动后重试";
                return;
            }
            Splash.Visibility = Visibility.Visible;
            SplashText.Text = "检测到渲染异常，正在以兼容模式重启…";
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // UseShellExecute must be false for the Environment entries to reach the child
            // process. The new instance inherits the variable and starts in software mode.
            var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
            psi.Environment["FBXMANAGE_SOFTWARE_RENDER"] = "1";
            System.Diagnostics.Process.Start(psi);
            AppPaths.Log("[wv2] 以软件渲染模式重启");
            Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch (Exception ex)
        {
            AppPaths.Log("兼容模式重启失败: " + ex.Message);
        }
    }

    private void RestoreWindowBounds()
    {
        var b = _store.Settings.Window;
        // Saved size is used only when it is larger than 800 by 560, and it is clamped to the
        // virtual screen; otherwise the XAML defaults stay.
        if (b.Width > 800 && b.Height > 560)
        {
            Width = Math.Min(b.Width, SystemParameters.VirtualScreenWidth);
            Height = Math.Min(b.Height, SystemParameters.VirtualScreenHeight);
        }
        if (b.X is double x && b.Y is double y)
        {
            var left = SystemParameters.VirtualScreenLeft;
            var top = SystemParameters.VirtualScreenTop;
            var right = left + SystemParameters.VirtualScreenWidth;
            var bottom = top + SystemParameters.VirtualScreenHeight;
            // The position is accepted only if the corner is at most 40 px past the left or top
            // edge and 200 by 120 px fit before the right and bottom. On a desktop 1920 wide, x =
            // 1800 gives 2000, so it is rejected.
            if (x >= left - 40 && y >= top - 40 && x + 200 < right && y + 120 < bottom)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = x;
                Top = y;
            }
        }
        if (b.Maximized) WindowState = WindowState.Maximized;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        AppPaths.Log("[app] window closing");
        try
        {
            var b = _store.Settings.Window;
            // Size and position are saved only in the normal state. A maximized or minimized
            // window therefore keeps the last normal bounds, and the Maximized flag restores the
            // state.
            b.Maximized = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                b.Width = Width;
                b.Height = Height;
                b.X = Left;
                b.Y = Top;
            }
            _store.Save();
        }
        catch (Exception ex)
        {
            AppPaths.Log("保存窗口状态失败: " + ex.Message);
        }
    }

    private void ApplyDarkTitleBar()
    {
        try
        {
            // The handle exists only once the window has a source, which is why this runs from
            // Loaded; a zero handle skips the change.
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            int dark = 1;
            // A non-zero HRESULT from the current attribute falls back to the older attribute
            // number used by earlier Windows 10 builds.
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref dark, sizeof(int));
            // COLORREF puts blue in bits 16 to 23 and red in the low byte. So this is red 7, green
            // 7, blue 10, matching the web view's background colour.
            int caption = (10 << 16) | (7 << 8) | 7;
            int text = (245 << 16) | (242 << 8) | 242;
            DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref caption, sizeof(int));
            DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref text, sizeof(int));
        }
        catch (Exception ex)
        {
            AppPaths.Log("设置深色标题栏失败: " + ex.Message);
        }
    }
}

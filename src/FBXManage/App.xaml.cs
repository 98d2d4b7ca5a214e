/*
 * Shows any unhandled exception in a warning box. Dispatcher exceptions are marked handled so the
 * app keeps running; AppDomain-level ones are only displayed.
 */
using System.Windows;

namespace FBXManage;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "FBX Manage 运行异常", MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) MessageBox.Show(ex.Message, "FBX Manage 运行异常", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
    }
}

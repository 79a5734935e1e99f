/*
 * Entry point. A --selftest argument runs the headless self-test and returns without opening a
 * window. Otherwise it installs handlers that log and show any unhandled exception, parses the
 * arguments into startup options and runs the main window until it closes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NetRescue.Services;

namespace NetRescue;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Matches both bare --selftest and --selftest=path, ignoring case, so either form skips
        // the window entirely.
        if (args.Any(a => a.StartsWith("--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            SelfTest.Run(args);
            return;
        }

        try
        {
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => ShowFatal(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex) ShowFatal(ex);
            };

            var options = StartupOptions.Parse(args);
            using var form = new MainForm(options);
            Application.Run(form);
        }
        catch (Exception ex)
        {
            ShowFatal(ex);
        }
    }

    private static void ShowFatal(Exception exception)
    {
        // Logging failures are swallowed so that the message box below is still shown.
        try
        {
            LogService.Error("程序异常：" + exception);
            LogService.SaveToFile();
        }
        catch
        {
        }

        MessageBox.Show("程序运行时发生错误：\n\n" + exception.Message, "断网急救工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

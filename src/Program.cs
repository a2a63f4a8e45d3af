/*
 * Runs the desktop shell as one instance per session, using a named mutex to tell whether this
 * process is the first. A later launch asks the running instance to activate and then exits. The
 * first process installs error handlers, starts SingleInstance, hands it the main form's
 * activation callback and runs the message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MofangShell
{
    internal static class Program
    {
        internal const string MutexName = "Local\\ZalnenexNumberCube.DesktopShell.v1";

        [STAThread]
        private static int Main()
        {
            bool created;
            using (var mutex = new Mutex(true, MutexName, out created))
            {
                // When the mutex already existed and notifying fails, the user is told to retry
                // later; either way the exit code is 0.
                if (!created)
                {
                    if (!SingleInstance.NotifyExistingInstance())
                    {
                        MessageBox.Show("红枫叶号码魔方2026正在启动，请稍候再打开。", "红枫叶号码魔方2026", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (sender, args) => ShowFatal(args.Exception);
                // A non-Exception object becomes null through the cast, which ShowFatal reports as
                // an unknown error.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) => ShowFatal(args.ExceptionObject as Exception);

                try
                {
                    using (var single = new SingleInstance())
                    {
                        single.Start();
                        using (var form = new MainForm())
                        {
                            single.SetActivate(form.ActivateFromSecondLaunch);
                            Application.Run(form);
                        }
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    // Any startup failure yields exit code 1.
                    ShowFatal(ex);
                    return 1;
                }
            }
        }

        private static void ShowFatal(Exception ex)
        {
            string detail = ex == null ? "发生未知错误。" : ex.Message;
            MessageBox.Show("红枫叶号码魔方2026启动失败：\r\n" + detail, "红枫叶号码魔方2026", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

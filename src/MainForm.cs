using System;
using System.Drawing;
using System.Windows.Forms;

namespace MofangShell {
    /// <summary>桌面壳主窗口：拉起本地服务，显示其页面，关闭时停止服务。</summary>
    internal sealed class MainForm : Form {
        private const string Title = "红枫叶号码魔方2026";

        private readonly NodeServerManager _server;
        private readonly WebBrowser _browser;

        public MainForm() {
            // Throws when the program directory is incomplete; Program's catch reports it.
            _server = new NodeServerManager();
            Text = Title;
            ClientSize = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            Controls.Add(_browser);
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            try {
                await _server.EnsureReadyAsync();
            } catch (Exception ex) {
                if (IsDisposed) { return; }
                // Reported through Program's ThreadException handler before the loop ends.
                Application.OnThreadException(ex);
                Close();
                return;
            }
            if (IsDisposed) { return; }
            // Subscribed only once ready: a service that dies during start-up is reported by
            // EnsureReadyAsync itself.
            _server.ProcessExitedUnexpectedly += OnServerExitedUnexpectedly;
            _browser.Navigate(_server.AppUrl);
        }

        private void OnServerExitedUnexpectedly(object sender, EventArgs e) {
            // Raised on a pool thread.
            BeginInvoke(new Action(() => {
                MessageBox.Show(this, "红枫叶号码魔方2026的本地服务意外停止，请关闭软件后重新打开。", Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }));
        }

        /// <summary>由 SingleInstance 在线程池线程上调用：还原并激活窗口。</summary>
        public void ActivateFromSecondLaunch() {
            if (!IsHandleCreated) { return; }
            BeginInvoke(new Action(() => {
                if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
                Activate();
            }));
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            _server.Dispose();
            base.OnFormClosed(e);
        }
    }
}

/*
 * Finds the program root and a node.exe at construction. EnsureReadyAsync then walks the candidate
 * ports in order and probes each with GET /api/health, classifying the answer as free, this
 * service, or something else. A port held by this service gets a shutdown POST and roughly ten
 * seconds of polling until it frees up, while a foreign holder makes the loop skip the port. On a
 * free port it launches Node with the port in its environment and polls health until the sentinel
 * appears, then watches the process for exits. Stop and Dispose request shutdown and kill the
 * tracked process, using _stopping and _disposed to keep that kill from being reported as
 * unexpected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MofangShell {
    /// <summary>
    /// 启动 node.exe server\index.js 并管理其生命周期。
    /// 若端口已由本服务占用（health 返回红枫叶 sentinel），先请它退出再重新拉起；
    /// 若被陌生程序占用则换下一个端口。
    /// </summary>
    internal sealed class NodeServerManager : IDisposable {
        /// <summary>
        /// Text that the /api/health body must contain for the listener to count as this service;
        /// it is matched ordinally as a substring anywhere in the body.
        /// </summary>
        private const string Sentinel = "红枫叶号码魔方2026";
        /// <summary>
        /// Tried in this order; the first port that ends up serving the sentinel is kept in Port.
        /// </summary>
        private static readonly int[] PortCandidates = new[] { 17888, 17889, 17890 };

        /// <summary>
        /// None means no connection or a non-200 answer, Ours means a 200 body containing the
        /// sentinel, and Foreign means any other 200 answer, including an empty body.
        /// </summary>
        private enum HealthKind { None, Ours, Foreign }

        /// <summary>
        /// The single Node process this instance owns, or null when nothing is tracked;
        /// DetachProcess clears it and disposes the process.
        /// </summary>
        private Process _nodeProcess;
        private EventHandler _exitedHandler;
        /// <summary>
        /// True only while Stop runs, so the kill it performs does not raise
        /// ProcessExitedUnexpectedly.
        /// </summary>
        private bool _stopping;
        private bool _disposed;

        public int Port { get; private set; }
        public string AppUrl {
            // Built from Port on every read, so it follows whichever candidate was assigned last.
            get { return "http://127.0.0.1:" + Port + "/"; }
        }
        public string RootDirectory { get; private set; }
        public string NodePath { get; private set; }

        /// <summary>Node 进程在桌面壳运行期间异常退出（非主动 Stop/Dispose）。</summary>
        public event EventHandler ProcessExitedUnexpectedly;

        public NodeServerManager() {
            Port = PortCandidates[0];
            // Both lookups run here: a missing root directory throws from the constructor, while a
            // missing node.exe only leaves NodePath empty until EnsureReadyAsync checks it.
            RootDirectory = LocateRoot(AppDomain.CurrentDomain.BaseDirectory);
            NodePath = LocateNode(RootDirectory);
        }

        #region 启动（端口 17888..17890）

        /// <summary>
        /// 依次尝试 17888/17889/17890：空闲则拉起 server\index.js；
        /// 已由本服务占用则先请求退出（POST /api/shutdown）再重新拉起；
        /// 被陌生程序占用则跳过该端口。
        /// </summary>
        public async Task EnsureReadyAsync() {
            if (_disposed) throw new ObjectDisposedException("NodeServerManager");

            string serverJs = Path.Combine(RootDirectory, "server", "index.js");
            if (!File.Exists(serverJs)) {
                throw new FileNotFoundException("缺少 server\\index.js，请使用完整程序目录。", serverJs);
            }
            if (string.IsNullOrEmpty(NodePath) || !File.Exists(NodePath)) {
                throw new FileNotFoundException("缺少 runtime\\node\\node.exe，请使用完整程序目录。");
            }

            // Only the most recent exception is kept; a port skipped by returning false does not
            // overwrite it, so the final message reflects the last port that actually threw.
            Exception lastError = null;
            foreach (int port in PortCandidates) {
                try {
                    if (await TryPreparePortAsync(port, serverJs).ConfigureAwait(false)) {
                        Port = port;
                        return;
                    }
                } catch (Exception ex) {
                    lastError = ex;
                    // Kills any process a failed attempt left behind before the next port is
                    // tried.
                    DetachProcess(true);
                }
            }

            // If every port was skipped without throwing, for example all three answered as
            // Foreign, lastError stays null and the plain message below is thrown.
            if (lastError != null) {
                throw new InvalidOperationException(
                    "本地服务未能启动（已尝试端口 17888/17889/17890）：" + lastError.Message, lastError);
            }
            throw new InvalidOperationException("本地服务未能启动（已尝试端口 17888/17889/17890）。");
        }

        /// <summary>判定单个端口：本服务(Ours)请其退出后重新拉起 / 陌生程序(Foreign)换口 / 空闲(None)直接拉起。</summary>
        private async Task<bool> TryPreparePortAsync(int port, string serverJs) {
            // Assigned before probing so Port and AppUrl follow the port under test;
            // EnsureReadyAsync assigns it again only on success.
            Port = port;
            var kind = await ProbeHealthAsync(port).ConfigureAwait(false);
            if (kind == HealthKind.Ours) {
                TryRequestShutdown(port); // 请占着端口的旧服务退出，等端口空出后重新拉起
                // Forty probes with 250 ms pauses give the old service about ten seconds to
                // release the port, plus up to 1.5 s of request timeout per probe.
                for (int i = 0; i < 40; i++) {
                    var current = await ProbeHealthAsync(port).ConfigureAwait(false);
                    if (current == HealthKind.None) { break; }
                    await Task.Delay(250).ConfigureAwait(false);
                }
                // A final probe decides the outcome, which also covers the loop running out
                // without ever seeing None.
                var afterWait = await ProbeHealthAsync(port).ConfigureAwait(false);
                // Anything still answering after the wait, ours or otherwise, makes this port
                // unusable, so the caller moves on.
                if (afterWait != HealthKind.None) {
                    return false;
                }
            } else if (kind == HealthKind.Foreign) {
                return false;
            }

            return await StartOwnProcessAsync(port, serverJs).ConfigureAwait(false);
        }

        /// <summary>启动自有 Node 进程，最长等 60 秒，先判断进程是否仍存活；true=就绪可用。</summary>
        private async Task<bool> StartOwnProcessAsync(int port, string serverJs) {
            var psi = new ProcessStartInfo();
            psi.FileName = NodePath;
            // The script path is quoted so a root containing spaces stays one argument; the heap
            // flag comes first so node itself receives it rather than the script.
            psi.Arguments = "--max-old-space-size=4096 " + Quote(serverJs);
            psi.WorkingDirectory = RootDirectory;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.EnvironmentVariables["MOFANG_NO_OPEN"] = "1";          // 由桌面壳自己开窗口
            psi.EnvironmentVariables["MOFANG_DESKTOP_SHELL"] = "1";
            psi.EnvironmentVariables["MOFANG_PORT"] = port.ToString(); // 指定服务监听的端口

            try {
                _nodeProcess = Process.Start(psi);
            } catch (Exception ex) {
                throw new InvalidOperationException("无法启动本地服务：" + ex.Message, ex);
            }
            if (_nodeProcess == null) {
                throw new InvalidOperationException("无法启动本地服务：进程创建失败。");
            }

            // Each pass checks HasExited first, so a crash is reported at once instead of after
            // the full budget of 240 × 250 ms, probe time not included.
            for (int i = 0; i < 240; i++) { // 最长约 60 秒
                if (_nodeProcess.HasExited) {
                    // The dead process is released without a kill before the error reaches
                    // EnsureReadyAsync, which then tries the next port.
                    DetachProcess(false);
                    throw new InvalidOperationException("本地服务进程意外退出，请检查 runtime\\node 与程序目录是否完整。");
                }
                // Ready means the port now answers with the sentinel; a Foreign or None answer
                // keeps the loop polling.
                var ready = await IsReadyAsync(port).ConfigureAwait(false);
                // Watched only once ready: an exit before that is a failed start, which this loop
                // reports.
                if (ready) { AttachExitedWatch(_nodeProcess); return true; }
                await Task.Delay(250).ConfigureAwait(false);
            }
            // 仍存活但 sentinel 未出现：杀掉进程。
            DetachProcess(true);
            throw new TimeoutException("本地服务未能在 60 秒内就绪，请关闭软件后重新打开。");
        }

        /// <summary>自有进程异常退出时通知桌面壳（主动 Stop/Dispose 不通知）。</summary>
        private void AttachExitedWatch(Process proc) {
            // Failures while hooking the event are swallowed, so the start still counts as
            // successful but later exits would go unreported.
            try {
                proc.EnableRaisingEvents = true;
                // The delegate is stored so DetachProcess can unsubscribe exactly this handler.
                _exitedHandler = OnOwnedProcessExited;
                proc.Exited += _exitedHandler;
            } catch { }
        }

        private void OnOwnedProcessExited(object sender, EventArgs e) {
            // Exits caused by Stop or Dispose are filtered out here; any other exit reaches
            // subscribers on the thread that raised Exited.
            if (_stopping || _disposed) { return; }
            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            var h = ProcessExitedUnexpectedly;
            if (h != null) { h(this, EventArgs.Empty); }
        }
        #endregion

        #region 停止

        /// <summary>
        /// Asks the server on Port to shut down over HTTP, then kills the tracked process if it is
        /// still running.
        /// </summary>
        public void Stop() {
            _stopping = true;
            try { TryRequestShutdown(Port); } catch { }
            DetachProcess(true);
            // Cleared again so that exits of a process started by a later EnsureReadyAsync are
            // reported.
            _stopping = false;
        }

        private void DetachProcess(bool kill) {
            // The field is cleared before any cleanup, so a repeated call finds nothing to do.
            var proc = _nodeProcess;
            _nodeProcess = null;
            if (proc == null) { return; }
            try {
                if (_exitedHandler != null) {
                    try { proc.Exited -= _exitedHandler; } catch { }
                    _exitedHandler = null;
                }
            } catch { }
            if (kill) {
                try {
                    if (!proc.HasExited) {
                        proc.Kill();
                        // Waits at most four seconds for the killed process; the result of the
                        // wait is not checked.
                        proc.WaitForExit(4000);
                    }
                } catch { }
            }
            try { proc.Dispose(); } catch { }
        }

        public void Dispose() {
            // Stop runs only once, and from then on EnsureReadyAsync throws
            // ObjectDisposedException.
            if (_disposed) { return; }
            _disposed = true;
            Stop();
        }

        #endregion

        #region 关闭 / 探测

        private void TryRequestShutdown(int port) {
            // POST /api/shutdown，带会话 token（若有），force=1。
            // 按目标端口请求：TryPreparePortAsync 会对多个端口调用。
            try {
                string token = ReadSessionToken(port);
                // force and immediate are always sent, and a session token, when one is found, is
                // appended URL-escaped.
                string url = "http://127.0.0.1:" + port + "/api/shutdown?force=1&immediate=1";
                if (!string.IsNullOrEmpty(token)) { url += "&token=" + Uri.EscapeDataString(token); }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = 1500;
                req.ReadWriteTimeout = 1500;
                req.Proxy = null;
                req.KeepAlive = false;
                req.ContentLength = 0;
                // The response is only disposed; its status and body are ignored, and any failure,
                // including a refused connection, is swallowed.
                using (req.GetResponse()) { }
            } catch { }
        }

        private static string ReadSessionToken(int port) {
            // <TEMP>\mofang_<port>.session -> {"token":"..."}（UTF-8）。
            try {
                // For port 17889 this reads mofang_17889.session from the user's temp folder; a
                // missing file yields an empty token.
                string file = Path.Combine(Path.GetTempPath(), "mofang_" + port + ".session");
                if (!File.Exists(file)) { return string.Empty; }
                string text = File.ReadAllText(file, Encoding.UTF8);
                // The first "token":"…" pair wins, and the value ends at the next double quote; an
                // empty value does not match and yields an empty string.
                Match m = Regex.Match(text, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : string.Empty;
            } catch { return string.Empty; }
        }

        /// <summary>GET /api/health：含红枫叶 sentinel=Ours，其它 200 响应=Foreign，连不上或非 200=None。</summary>
        private static async Task<HealthKind> ProbeHealthAsync(int port) {
            string body = await RequestBodyAsync("http://127.0.0.1:" + port + "/api/health", "GET").ConfigureAwait(false);
            if (body == null) { return HealthKind.None; }
            if (body.IndexOf(Sentinel, StringComparison.Ordinal) >= 0) { return HealthKind.Ours; }
            return HealthKind.Foreign;
        }

        private static async Task<bool> IsReadyAsync(int port) {
            var kind = await ProbeHealthAsync(port).ConfigureAwait(false);
            return kind == HealthKind.Ours;
        }

        private static Task<string> RequestBodyAsync(string url, string method) {
            // The blocking HttpWebRequest call runs on a thread-pool task so the polling loops can
            // await it.
            return Task.Run(() => {
                try {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = method;
                    req.Timeout = 1500;
                    req.ReadWriteTimeout = 1500;
                    req.Proxy = null;
                    req.KeepAlive = false;
                    if (method == "POST") { req.ContentLength = 0; }
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        // GetResponse throws for 4xx and 5xx answers, and the catch maps those to
                        // null as well, so ProbeHealthAsync reads every failure as None.
                        if (resp.StatusCode != HttpStatusCode.OK) { return null; }
                        using (var stream = resp.GetResponseStream()) {
                            // A missing stream yields an empty string, which ProbeHealthAsync
                            // classifies as Foreign.
                            if (stream == null) { return string.Empty; }
                            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                } catch { return null; }
            });
        }

        #endregion

        #region 定位

        private static string LocateRoot(string startDirectory) {
            // Checks the start directory and up to seven parents, eight in all, and accepts the
            // first that holds both server\index.js and public\index.html.
            var dir = new DirectoryInfo(Path.GetFullPath(startDirectory));
            for (int depth = 0; depth < 8 && dir != null; depth++) {
                if (File.Exists(Path.Combine(dir.FullName, "server", "index.js"))
                    && File.Exists(Path.Combine(dir.FullName, "public", "index.html"))) {
                    return dir.FullName;
                }
                dir = dir.Parent;
            }
            throw new DirectoryNotFoundException("找不到完整程序目录（缺少 server 或 public）。");
        }

        private static string LocateNode(string root) {
            // The bundled runtime is checked first, then .tools\node one and two levels above the
            // root.
            string[] candidates = {
                Path.Combine(root, "runtime", "node", "node.exe"),
                Path.GetFullPath(Path.Combine(root, "..", ".tools", "node", "node.exe")),
                Path.GetFullPath(Path.Combine(root, "..", "..", ".tools", "node", "node.exe"))
            };
            foreach (string path in candidates) {
                if (File.Exists(path)) { return path; }
            }

            // 退回系统 PATH 里的 node
            string pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Each PATH entry is trimmed, and entries that make Path.Combine throw, such as ones
            // with invalid characters, are skipped.
            foreach (string part in pathVariable.Split(Path.PathSeparator)) {
                try {
                    string probe = Path.Combine(part.Trim(), "node.exe");
                    if (File.Exists(probe)) { return probe; }
                } catch { }
            }
            // An empty result is not an error here, because EnsureReadyAsync rejects it before
            // launching anything.
            return string.Empty;
        }

        private static string Quote(string value) {
            // Embedded quotes become \" and null becomes an empty quoted argument, so a path like
            // C:\a b\index.js is passed as "C:\a b\index.js".
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        #endregion
    }
}

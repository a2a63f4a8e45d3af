/*
 * A first copy creates a named auto-reset event and a pool-thread wait on it. Later launches open
 * that event by name and set it, and each set runs the stored activation action once.
 */
using System;
using System.Threading;

namespace MofangShell {
    /// <summary>
    /// 单实例激活：首个实例监听命名事件，后启动的实例置位该事件请它把窗口带到前台。
    /// </summary>
    internal sealed class SingleInstance : IDisposable {
        private const string EventName = Program.MutexName + ".Activate";

        private EventWaitHandle _event;
        private RegisteredWaitHandle _registration;
        private Action _activate;

        /// <summary>通知正在运行的实例；false=它还没开始监听。</summary>
        public static bool NotifyExistingInstance() {
            EventWaitHandle existing;
            // A missing event means no copy has called Start yet, or that copy has already been
            // disposed.
            if (!EventWaitHandle.TryOpenExisting(EventName, out existing)) { return false; }
            using (existing) { return existing.Set(); }
        }

        public void Start() {
            _event = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
            // Runs on a pool thread each time the event is set; the action marshals to its own UI.
            _registration = ThreadPool.RegisterWaitForSingleObject(_event, (state, timedOut) => {
                // The field is read once into a local so the check and the call see the same
                // value. A set that arrives before SetActivate is used up here and does nothing.
                var a = _activate;
                if (a != null) { a(); }
            }, null, Timeout.Infinite, false);
        }

        public void SetActivate(Action activate) {
            _activate = activate;
        }

        public void Dispose() {
            if (_registration != null) { _registration.Unregister(null); _registration = null; }
            if (_event != null) { _event.Dispose(); _event = null; }
        }
    }
}

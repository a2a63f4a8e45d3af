/*
 * Checks the window end to end: showing it starts the service on port 17888, and closing and
 * disposing the form leaves nothing answering there.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using MofangShell;
using Xunit;

public class MainFormTests {
    private static void PumpUntil(Func<bool> done, int seconds) {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Pumps the message loop so the form's async OnShown can continue on the UI thread while
        // the test thread waits.
        while (!done() && DateTime.UtcNow < deadline) {
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void WindowStartsServiceAndClosingStopsIt() {
        using (var form = new MainForm()) {
            form.Show();
            PumpUntil(() => NodeServerManagerTests.Health(17888) != null, 60);
            Assert.Contains(NodeServerManagerTests.Sentinel, NodeServerManagerTests.Health(17888));
            // The window's own readiness check trails the one above; let it finish first.
            PumpUntil(() => false, 1);
            form.Close();
        }
        Assert.Null(NodeServerManagerTests.Health(17888));
    }
}

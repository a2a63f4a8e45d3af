/*
 * Checks that a later launch reaches a running copy only between Start and Dispose, and that its
 * notification runs the activation action.
 */
using System.Threading;
using MofangShell;
using Xunit;

public class SingleInstanceTests {
    [Fact]
    public void SecondLaunchReachesRunningCopyOnlyWhileItListens() {
        Assert.False(SingleInstance.NotifyExistingInstance());
        var activated = new ManualResetEventSlim();
        using (var single = new SingleInstance()) {
            single.Start();
            single.SetActivate(activated.Set);
            Assert.True(SingleInstance.NotifyExistingInstance());
            Assert.True(activated.Wait(5000));
        }
        // Mono's wait thread lets go of the event shortly after Unregister returns.
        bool reachable = true;
        // Polls up to 40 times at 50 ms, about two seconds, for the event name to disappear.
        for (int i = 0; i < 40 && reachable; i++) {
            Thread.Sleep(50);
            reachable = SingleInstance.NotifyExistingInstance();
        }
        Assert.False(reachable);
    }
}

/*
 * Exercises NodeServerManager against real ports 17888 to 17890. Health probes the health
 * endpoint, and Foreign holds a port with a plain HTTP responder that lacks the sentinel. The
 * facts check which port is chosen, failure when all three ports are taken, takeover from an
 * earlier copy, and that disposing stops the service without raising the unexpected-exit event.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MofangShell;
using Xunit;

// The tests share ports 17888..17890, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NodeServerManagerTests {
    internal const string Sentinel = "红枫叶号码魔方2026";

    /// <summary>Body of GET /api/health on the port, or null when nothing answers.</summary>
    internal static string Health(int port) {
        try {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
            // The short timeout and no proxy keep a probe of an empty port quick. A non-2xx answer
            // also throws WebException, so it reads as null.
            req.Timeout = 1500;
            req.Proxy = null;
            req.KeepAlive = false;
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream())) {
                return reader.ReadToEnd();
            }
        } catch (WebException) { return null; }
    }

    /// <summary>Another program on the port: the given status to every request, no sentinel.</summary>
    private sealed class Foreign : IDisposable {
        private readonly TcpListener _listener;

        public Foreign(int port, string status = "200 OK") {
            _listener = new TcpListener(IPAddress.Loopback, port);
            // The port may still have closed connections of an earlier service in TIME_WAIT.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            // Serves one connection at a time until Stop makes AcceptTcpClientAsync throw, which
            // the empty catch swallows to end the loop.
            Task.Run(async () => {
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                try {
                    while (true) {
                        using (var client = await _listener.AcceptTcpClientAsync()) {
                            // Reads at most one buffer of the request and ignores it, so the reply
                            // is the same whatever was sent.
                            client.GetStream().Read(new byte[4096], 0, 4096);
                            client.GetStream().Write(reply, 0, reply.Length);
                        }
                    }
                } catch { }
            });
        }

        public void Dispose() { _listener.Stop(); }
    }

    [Fact]
    public async Task StartsOnFirstPortAndDisposeStopsIt() {
        bool exited = false;
        using (var manager = new NodeServerManager()) {
            manager.ProcessExitedUnexpectedly += (s, e) => exited = true;
            await manager.EnsureReadyAsync();
            Assert.Equal("http://127.0.0.1:17888/", manager.AppUrl);
            Assert.Contains(Sentinel, Health(17888));
        }
        // After Dispose the port no longer answers. The pause gives a late exit notification time
        // to arrive before checking that it was not raised.
        Assert.Null(Health(17888));
        Thread.Sleep(500);
        Assert.False(exited);
    }

    [Fact]
    public async Task SkipsPortsHeldByOtherPrograms() {
        using (new Foreign(17888))
        using (var manager = new NodeServerManager()) {
            await manager.EnsureReadyAsync();
            // A 200 answer without the sentinel marks 17888 as another program's, so the manager
            // moves on to the next port.
            Assert.Equal(17889, manager.Port);
            Assert.Contains(Sentinel, Health(17889));
        }
        // A program answering non-200 looks like a free port: the service started there exits at
        // once (port in use), which is a failed start, not an unexpected exit.
        bool exited = false;
        using (new Foreign(17888, "500 Internal Server Error"))
        using (var manager = new NodeServerManager()) {
            manager.ProcessExitedUnexpectedly += (s, e) => exited = true;
            await manager.EnsureReadyAsync();
            Assert.Equal(17889, manager.Port);
            Assert.False(exited);
        }
        using (new Foreign(17888))
        using (new Foreign(17889))
        using (new Foreign(17890))
        using (var manager = new NodeServerManager()) {
            // All three ports answer without the sentinel, so starting fails with the message that
            // lists them.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(manager.EnsureReadyAsync);
            Assert.Equal("本地服务未能启动（已尝试端口 17888/17889/17890）。", ex.Message);
        }
    }

    [Fact]
    public async Task TakesOverPortFromEarlierCopy() {
        var exited = new ManualResetEventSlim();
        using (var first = new NodeServerManager())
        using (var second = new NodeServerManager()) {
            first.ProcessExitedUnexpectedly += (s, e) => exited.Set();
            await first.EnsureReadyAsync();
            await second.EnsureReadyAsync();
            // The second copy ends up on 17888 while the first copy's service exits, and the first
            // manager reports that as unexpected.
            Assert.Equal(17888, second.Port);
            Assert.True(exited.Wait(5000));
            Assert.Contains(Sentinel, Health(17888));
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TransCmd;
using Xunit;

// one class: CmdServer is a static singleton and the logger writes to the console
public class CmdServerTests
{
    /// <summary>
    /// Port 0 lets the OS pick an unused port, which is freed on return. Another socket could take
    /// it before the test binds it.
    /// </summary>
    private static int FreePort()
    {
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }

    /// <summary>
    /// Synchronized because the server's worker thread writes too. Each call replaces Console.Out,
    /// so earlier writers miss later lines.
    /// </summary>
    private static StringWriter CaptureLog()
    {
        StringWriter log = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(log));
        return log;
    }

    private static void SendTo(int port, string text)
    {
        using (UdpClient client = new UdpClient())
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
    }

    [Fact]
    public void ReceivedDatagramsReachHandlerUnchangedInOrderAlsoAfterRestart()
    {
        int port = FreePort();
        BlockingCollection<string> received = new BlockingCollection<string>();
        CmdServer.CreateInstance(port);
        CmdServer.Instance.OnCmdEvent = cmd => received.Add(cmd);
        SynchronizationContext.SetSynchronizationContext(null); // else xunit waits for the worker to end
        CmdServer.Instance.start();
        SendTo(port, "{\"type\":4,\"data\":\"1\"}");
        SendTo(port, "切换语言 zh-CN");
        string first, second;
        // The timeout makes a lost datagram fail the test instead of hanging it.
        Assert.True(received.TryTake(out first, 5000));
        Assert.True(received.TryTake(out second, 5000));
        Assert.Equal("{\"type\":4,\"data\":\"1\"}", first);
        Assert.Equal("切换语言 zh-CN", second);

        CmdServer.Instance.stop();
        Thread.Sleep(500); // the worker ends on the closed socket's wake-up
        CmdServer.Instance.start(); // again, on the same port
        SendTo(port, "again");
        string third;
        // After stop, the old worker's wake-up can deliver an empty command, so skip it.
        do { Assert.True(received.TryTake(out third, 5000)); } while (third == "");
        Assert.Equal("again", third);
    }

    [Fact]
    public void SendCmdToRemoteDeliversTypeNumberAndData()
    {
        using (UdpClient remote = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            remote.Client.ReceiveTimeout = 5000;
            int remotePort = ((IPEndPoint)remote.Client.LocalEndPoint).Port;
            CmdServer.CreateInstance(FreePort());
            CmdServer.Instance.SendCmdToRemote(remotePort, TransCmdType.topmost, "1");
            CmdServer.Instance.SendCmdToRemote(remotePort, TransCmdType.sizechange, "800x600 大");
            IPEndPoint from = null;
            JObject topmost = JObject.Parse(Encoding.UTF8.GetString(remote.Receive(ref from)));
            JObject sizechange = JObject.Parse(Encoding.UTF8.GetString(remote.Receive(ref from)));
            // The enum goes out as its number: topmost is 4 and sizechange is 3.
            Assert.Equal(4, (int)topmost["type"]);
            Assert.Equal("1", (string)topmost["data"]);
            Assert.Equal(3, (int)sizechange["type"]);
            Assert.Equal("800x600 大", (string)sizechange["data"]);
        }
    }

    [Fact]
    public void ErrorsAreLoggedNotThrown()
    {
        using (UdpClient holder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            int taken = ((IPEndPoint)holder.Client.LocalEndPoint).Port;
            StringWriter log = CaptureLog();
            // The port is still held by holder, so binding fails and must only be logged.
            CmdServer.CreateInstance(taken);
            Assert.Contains("[ERROR]", log.ToString());

            log = CaptureLog();
            // Starting the instance whose bind failed logs an error and never prints the start
            // line.
            CmdServer.Instance.start();
            Assert.Contains("[ERROR]", log.ToString());
            Assert.DoesNotContain("cmd server start!", log.ToString());

            log = CaptureLog();
            // 70000 is above the largest UDP port, 65535, so the send fails and must only warn.
            CmdServer.Instance.SendCmdToRemote(70000, TransCmdType.forceclose, "");
            Assert.Contains("[WARN]", log.ToString());
        }
    }

    [Fact]
    public void StopEndsReceivingWithOneWakeUp()
    {
        // the example in a fresh process, as a user runs it: once any socket has been closed in a process,
        // the runtime ends a blocked Receive with an Interrupted error and the old flood no longer shows
        int port = FreePort();
        // Runs the built example next to the test binaries, with the port as its argument.
        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " " + port);
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        using (Process example = Process.Start(info))
        {
            // Waiting for the init line ensures the socket is bound before sending.
            Assert.Contains("cmd work init done", example.StandardOutput.ReadLine());
            SendTo(port, "location");
            // Gives the datagram time to arrive before the stop.
            Thread.Sleep(500);
            example.StandardInput.WriteLine(); // an empty line stops it
            Task<string> rest = example.StandardOutput.ReadToEndAsync();
            // A worker that never ends fails here instead of blocking the run.
            Assert.True(rest.Wait(10000));
            Assert.Contains("received: location", rest.Result);
            // the command, then one wake-up of the closed socket: an empty command, or at times an Interrupted error
            Assert.True(Regex.Matches(rest.Result, @"received: |\[ERROR\]").Count <= 2, rest.Result);
        }
    }
}

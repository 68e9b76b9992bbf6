using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenteZo;
using Xunit;

/// <summary>MessageQueueNotificationHandler against the ActiveMQ broker that stubs/broker.sh starts on port 8406.</summary>
public class FenteZoTests
{
    private readonly List<string> _events = new List<string>();

    private MessageQueueNotificationHandler Listen(out Task listener)
    {
        var handler = new MessageQueueNotificationHandler();
        foreach (var e in typeof(MessageQueueNotificationHandler).GetEvents())
            e.AddEventHandler(handler, new EventHandler((sender, args) => { lock (_events) _events.Add(e.Name); }));
        listener = Task.Run(() => handler.StartListner());
        return handler;
    }

    private List<string> Events { get { lock (_events) return _events.ToList(); } }

    /// <summary>Publishes each STOMP SEND frame, headers and body, to the topic that FenteZo listens to.</summary>
    private static void Publish(params string[] frames)
    {
        using (var client = new TcpClient("127.0.0.1", 8406) { ReceiveTimeout = 10000 })
        {
            var stream = client.GetStream();
            var bytes = Encoding.UTF8.GetBytes("CONNECT\naccept-version:1.1\nhost:localhost\nlogin:admin\npasscode:admin\n\n\0" +
                string.Concat(frames.Select(f => "SEND\ndestination:/topic/VirtualTopic/desktop\n" + f + "\0")) + "DISCONNECT\nreceipt:1\n\n\0");
            stream.Write(bytes, 0, bytes.Length);
            new StreamReader(stream).ReadToEnd();
        }
    }

    private static void Broker(string command)
    {
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/broker.sh");
        var process = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" " + command) { UseShellExecute = false });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void EachMessageKindRaisesItsEvent()
    {
        Broker("start");
        using (var handler = Listen(out var listener))
        {
            Assert.True(Wait.For(() => Events.Contains("OnConnect")));
            // The subscription follows OnConnect: publish until a message comes through.
            Assert.True(Wait.For(() => { Publish("\nOperationProgressMessage"); return Wait.For(() => Events.Contains("OnInstallation"), 1); }, 20));
            lock (_events) _events.Clear();
            Publish("\nstep: VERSION INSTALLATION STARTED", "\nInstallMFMessage", "\nMANUAL FIX INSTALLATION STARTING IN 60 SEC",
                "\nnothing to tell", "content-length:30\n\nVERSION INSTALLATION COMPLETED",
                "\nVERSION INSTALLATION COMPLETED", "\nMANUAL FIX INSTALLATION DONE",
                "\nVERSION ACTIVATION STARTED", "\nVERSION ACTIVATION COMPLETED");
            Assert.True(Wait.For(() => Events.Contains("OnActivateFinished")), string.Join(",", Events));
            Assert.Equal(new[] { "OnInstallation", "OnInstallation", "OnInstallation", "OnFinishInstallation", "OnFinishInstallation", "OnActivateStarted", "OnActivateFinished" }, Events);
            handler.Dispose();
            Assert.True(Wait.For(() => listener.IsCompleted));
            Assert.DoesNotContain("OnDisconnect", Events);
        }
    }

    [Fact]
    public void BrokerGoneOrDownRaisesOnDisconnectAndReturns()
    {
        Broker("start");
        try
        {
            using (Listen(out var listener))
            {
                Assert.True(Wait.For(() => Events.Contains("OnConnect")));
                Broker("stop");
                Assert.True(Wait.For(() => listener.IsCompleted));
                Assert.Equal(new[] { "OnConnect", "OnDisconnect" }, Events);
            }
            lock (_events) _events.Clear();
            using (Listen(out var listener))
            {
                Assert.True(Wait.For(() => listener.IsCompleted));
                Assert.Equal(new[] { "OnDisconnect" }, Events);
            }
        }
        finally
        {
            Broker("start");
        }
    }

    [Fact]
    public void TrayIconShowsTextExitMenuAndBalloons()
    {
        using (var icons = new IconManager())
        {
            icons.Show();
            var notifyIcon = (NotifyIcon)typeof(IconManager).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icons);
            Assert.Equal("DIS Notifications", notifyIcon.Text);
            Assert.NotNull(notifyIcon.Icon);
            Assert.Equal("Exit", notifyIcon.ContextMenuStrip.Items[0].Text);
            icons.ShowBalloon("DIS Agent", "DIS agent is up", ToolTipIcon.Info, 1000);
            Assert.Equal("DIS agent is up", notifyIcon.BalloonTipText);
            Assert.Equal("DIS Notifications: DIS agent is up", notifyIcon.Text);
        }
    }
}

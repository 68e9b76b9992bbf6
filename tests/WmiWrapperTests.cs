using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Runs wmiwrapper on port 3333 against a machines file, as its users start it.</summary>
public sealed class WmiWrapperHost : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new StringBuilder();

    public WmiWrapperHost()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wmiwrapper-test-" + Guid.NewGuid())).FullName;
        File.WriteAllLines(Path.Combine(folder, "machines.txt"), new[]
        {
            ".|admin|secret|Win32_OperatingSystem|Caption=Windows Test Edition|Version=10.0.1",
            @"host1|EXAMPLE\deployer|pw|Win32_LogicalDisk|DeviceID=C:|Size=1000|FreeSpace=250",
            @"host1|EXAMPLE\deployer|pw|Win32_LogicalDisk|DeviceID=D:|Size=5000|FreeSpace=4000",
        });
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmiwrapper.exe") + "\"")
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["WMI_MACHINES"] = Path.Combine(folder, "machines.txt");
        _process = Process.Start(start);
        _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        Assert.True(Wait.For(() => Output.Contains("The service is ready."), 30), Output);
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public string Get(string operation, params string[] args)
    {
        var path = operation + string.Concat(Array.ConvertAll(args, a => "/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(a))));
        using (var client = new WebClient())
            return client.DownloadString("http://localhost:3333/" + path);
    }

    public void Dispose()
    {
        _process.StandardInput.WriteLine();
        Assert.True(_process.WaitForExit(10000));
    }
}

public static class Wait
{
    public static bool For(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > deadline)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }
}

public class WmiWrapperTests : IClassFixture<WmiWrapperHost>
{
    private readonly WmiWrapperHost _host;

    public WmiWrapperTests(WmiWrapperHost host)
    {
        _host = host;
    }

    [Fact]
    public void PingAnswersPing()
    {
        Assert.Contains(">ping<", _host.Get("ping"));
    }

    [Fact]
    public void GetCFreeSpaceGivesSizeAndFreeSpaceOfDriveC()
    {
        Assert.Equal("\"{\\\"Size\\\":\\\"1000\\\",\\\"FreeSpace\\\":\\\"250\\\"}\"", _host.Get("GetCFreeSpace", "host1", @"EXAMPLE\deployer", "pw"));
    }

    [Fact]
    public void GetOsNameAndVersionReadTheOperatingSystem()
    {
        Assert.Equal("\"Windows Test Edition\"", _host.Get("GetOsName", ".", "admin", "secret"));
        Assert.Equal("\"10.0.1\"", _host.Get("GetOsVersion", ".", "admin", "secret"));
    }

    [Fact]
    public void InstallAgentRunsTheSetupLineOnTheHost()
    {
        Assert.Equal("\"OK\"", _host.Get("InstallAgent", "host1", "deployer@EXAMPLE", "pw", "files.local", "enc'psw", "primary", "secondary", "8080", "mqadmin", "mq\"psw"));
        Assert.True(Wait.For(() => _host.Output.Contains("Win32_Process.Create on host1: ")), _host.Output);
        Assert.Contains("Downloadfile('http://files.local:8080/disagent/DisAgentSetup.exe'", _host.Output);
        Assert.Contains(@"/userName 'EXAMPLE\deployer' /password 'enc''psw' /primaryServer 'primary' /secondaryServer 'secondary' /mqUser 'mqadmin' /mqPsw 'mq\""psw' /hostname 'host1'", _host.Output);
    }

    [Fact]
    public void UninstallAgentRunsTheUninstallLineOnTheHost()
    {
        Assert.Equal("\"OK\"", _host.Get("UninstallAgent", "host1", @"EXAMPLE\deployer", "pw"));
        Assert.True(Wait.For(() => _host.Output.Contains(@"C:\PROGRA~1\Dorlebex\DisAgent\uninstall.exe /S"), 10), _host.Output);
    }

    [Fact]
    public void WmiFailuresGiveErrorOrSetupFailed()
    {
        Assert.Equal("\"ERROR\"", _host.Get("GetCFreeSpace", "host1", @"EXAMPLE\deployer", "wrong"));
        Assert.Equal("\"ERROR\"", _host.Get("GetOsName", "nohost", "admin", "secret"));
        Assert.StartsWith("\"Setup failed! Access is denied.", _host.Get("InstallAgent", "host1", "deployer@EXAMPLE", "wrong", "f", "e", "p", "s", "1", "m", "q"));
    }
}

using System;
using System.IO;
using Xunit;

public class ServiceStateTests
{
    public ServiceStateTests()
    {
        var machines = Path.GetTempFileName();
        File.WriteAllLines(machines, new[]
        {
            @".|admin|secret|Win32_Service|Name=Spooler|State=Running",
            @"host1|EXAMPLE\deployer|pw|Win32_Service|Name=W3SVC|State=Stopped",
            @"host1|EXAMPLE\deployer|pw|Win32_Service|Name=O'Neil\Agent|State=Paused",
        });
        Environment.SetEnvironmentVariable("WMI_MACHINES", machines);
    }

    private static string Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            ServiceState.Program.Main(args);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString().Trim();
    }

    [Fact]
    public void PrintsTheStateOfTheService()
    {
        Assert.Equal("Stopped", Run(@"EXAMPLE\deployer", "pw", "host1", "W3SVC"));
        Assert.Equal("Running", Run("anyone", "anything", ".", "Spooler"));
        Assert.Equal("", Run(@"EXAMPLE\deployer", "pw", "host1", "Spooler"));
    }

    [Fact]
    public void EscapesQuoteAndBackslashInTheServiceName()
    {
        Assert.Equal("Paused", Run(@"EXAMPLE\deployer", "pw", "host1", @"O'Neil\Agent"));
    }

    [Fact]
    public void FailuresPrintUnknown()
    {
        Assert.Equal("UNKNOWN", Run(@"EXAMPLE\deployer", "pw", "host1"));
        Assert.Equal("UNKNOWN", Run(@"EXAMPLE\deployer", "wrong", "host1", "W3SVC"));
        Assert.Equal("UNKNOWN", Run(@"EXAMPLE\deployer", "pw", "nohost", "W3SVC"));
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;

// Runs the built programs as FaberDesk does; the test's pipe servers stand in for the Windows end.
public class InputPathTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static Process Start(string exe, string arguments)
    {
        var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, exe) + "\" " + arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        return Process.Start(startInfo);
    }

    private static void AssertExit(Process process, int code)
    {
        Assert.True(process.WaitForExit(Timeout), "still running");
        Assert.Equal(code, process.ExitCode);
    }

    private static NamedPipeServerStream Accept(string name)
    {
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using (var cancel = new CancellationTokenSource(Timeout)) server.WaitForConnectionAsync(cancel.Token).Wait();
        return server;
    }

    private static string ReadLine(StreamReader reader)
    {
        var line = reader.ReadLineAsync();
        Assert.True(line.Wait(Timeout), "no line");
        return line.Result;
    }

    private static void AssertRelays(Process bridge, string pipeId)
    {
        using (var session = Accept("faberdesk-input-" + pipeId))
        {
            var reader = new StreamReader(session);
            bridge.StandardInput.WriteLine("move 10 20");
            bridge.StandardInput.Flush();
            Assert.Equal("move 10 20", ReadLine(reader));
            var writer = new StreamWriter(session) { AutoFlush = true };
            writer.WriteLine("OK");
            Assert.Equal("OK", ReadLine(bridge.StandardOutput));
        }
        AssertExit(bridge, 0);
    }

    [Fact]
    public void BridgeRelaysBothWaysAndEndsWhenThePipeCloses()
    {
        string pipeId = Guid.NewGuid().ToString("N");
        AssertRelays(Start("DeskInputBridge.exe", pipeId), pipeId);
    }

    [Fact]
    public void BridgeRefusesAPipeIdNotInNForm()
    {
        var bridge = Start("DeskInputBridge.exe", Guid.NewGuid().ToString("D"));
        AssertExit(bridge, 1);
        Assert.Equal("Invalid TelvomexDesk input pipe ID.", bridge.StandardError.ReadToEnd().Trim());
    }

    private static Process StartService(string pipeId, string answer)
    {
        var bridge = Start("DeskInputBridge.exe", "--service " + pipeId);
        using (var control = Accept("TelvomexDeskInputServiceControl"))
        {
            Assert.Equal(pipeId, ReadLine(new StreamReader(control)));
            var writer = new StreamWriter(control) { AutoFlush = true };
            writer.Write(answer + "\n");
        }
        return bridge;
    }

    [Fact]
    public void ServiceModeRelaysOnceTheServiceAnswersOK()
    {
        string pipeId = Guid.NewGuid().ToString("N");
        AssertRelays(StartService(pipeId, "OK"), pipeId);
    }

    [Fact]
    public void ServiceModeStopsOnAnyOtherAnswer()
    {
        var bridge = StartService(Guid.NewGuid().ToString("N"), "Busy");
        AssertExit(bridge, 1);
        Assert.StartsWith("ServiceHandshakeError=Busy" + Environment.NewLine, bridge.StandardError.ReadToEnd());
    }

    [Fact]
    public void BrokerRefusesTheWrongNumberOfArguments()
    {
        var broker = Start("FaberDesk-input-broker.exe", "only two");
        AssertExit(broker, 1);
        Assert.Equal("ArgumentException: Expected pipe GUID, bridge PID, FaberDesk PID, and client SID.", broker.StandardError.ReadToEnd().Trim());
    }
}

using System.IO.Pipes;
using System.Text;
using Guardian.Core;
using Guardian.Core.Ipc;
using Xunit;

namespace Guardian.Tests;

[Collection("service")]
public sealed class IpcTests(ServiceFixture fx)
{
    [Fact]
    public async Task StatusComesBackThroughPipeClient()
    {
        await fx.InstallFreshAsync();
        var status = await fx.Get<GuardianStatus>(IpcCommand.GetStatus);
        Assert.True(status.Installed);
        Assert.Equal(UnlockPhase.None, status.Unlock.Phase);
        Assert.Equal(EngineMode.Hosts, status.Mode);
    }

    [Fact]
    public async Task RepliesAreCamelCaseWithEnumNames()
    {
        fx.Reset();
        var line = await RawAsync("{\"command\":\"GetStatus\"}");
        Assert.Contains("\"ok\":true", line);
        Assert.Contains("\"mode\":\"Hosts\"", line);
        Assert.Contains("\"unlock\":{\"phase\":\"None\"", line);
    }

    [Fact]
    public async Task EveryCommandReachesItsCase()
    {
        fx.Reset();
        foreach (var command in Enum.GetValues<IpcCommand>())
        {
            // No payload: a command that needs one still reaches its case and says so.
            var reply = await fx.Send(command);
            Assert.False(reply.Error?.StartsWith("unknown command") == true, command.ToString());
        }
    }

    [Theory]
    [InlineData("{\"command\":99}", "unknown command: 99")]
    [InlineData("{\"command\":\"AddSite\"}", "missing payload")]
    [InlineData("{\"command\":\"AddSite\",\"payload\":null}", "missing payload")]
    [InlineData("not json", "")]
    [InlineData("null", "empty request")]
    public async Task BadRequestsFailWithAReason(string request, string reason)
    {
        var line = await RawAsync(request);
        Assert.Contains("\"ok\":false", line);
        Assert.Contains("\"error\":\"" + reason, line);
    }

    [Fact]
    public async Task AClientThatSendsNothingDoesNotHoldUpTheNext()
    {
        using var idle = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await idle.ConnectAsync(5000);
        var ping = fx.Send(IpcCommand.Ping);
        Assert.Same(ping, await Task.WhenAny(ping, Task.Delay(TimeSpan.FromSeconds(20))));
        Assert.True((await ping).Ok);
    }

    private static async Task<string> RawAsync(string request)
    {
        using var pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, leaveOpen: true);
        await writer.WriteLineAsync(request);
        return await reader.ReadLineAsync() ?? "";
    }
}

/*
 * Checks that the service, after Reset, answers Ping and GetStatus over IPC, reporting itself as
 * running but not installed.
 */
using Guardian.Core.Ipc;
using Xunit;

namespace Guardian.Tests;

[Collection("service")]
public sealed class ServiceStartTests(ServiceFixture fx)
{
    [Fact]
    public async Task StartedServiceAnswersPingAndStatusOverThePipe()
    {
        fx.Reset();
        Assert.True((await fx.Send(IpcCommand.Ping)).Ok);
        var status = await fx.Get<GuardianStatus>(IpcCommand.GetStatus);
        Assert.True(status.ServiceRunning);
        Assert.False(status.Installed);
    }
}

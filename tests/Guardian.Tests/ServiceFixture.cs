using System.Diagnostics;
using System.Net;
using System.Text;
using Guardian.App;
using Guardian.Core;
using Guardian.Core.Ipc;
using Guardian.Service;
using Xunit;

// One service owns the pipe name and the loopback ports, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Guardian.Tests;

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture> { }

/// <summary>
/// Starts the built service the way Program.cs joins it, as its own process, with its state and
/// hosts file in a temporary folder and stubs/bin (the netsh stand-in) first on PATH. Tests speak
/// to it through the app's PipeClient. The same folder is set in this process's environment, so a
/// test can read GuardianPaths and GuardianConfig directly. A small listener serves block lists.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string Password = "partner-pass-1";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N")[..8]);
    public string StateDir => Path.Combine(Root, "state");
    public string HostsFile => Path.Combine(Root, "hosts");
    public static string RepoRoot { get; } = FindRepoRoot();
    public PipeClient Client { get; } = new();

    /// <summary>Files the list listener serves under <see cref="ListBaseUrl"/>, by name.</summary>
    public Dictionary<string, string> Lists { get; } = new();
    public string ListBaseUrl { get; private set; } = "";

    private Process? _service;
    private HttpListener? _lists;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("GUARDIAN_STATE_DIR", StateDir);
        Environment.SetEnvironmentVariable("GUARDIAN_HOSTS_FILE", HostsFile);
        StartListServer();
        Reset();

        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Guardian.Service.dll"));
        psi.Environment["GUARDIAN_STATE_DIR"] = StateDir;
        psi.Environment["GUARDIAN_HOSTS_FILE"] = HostsFile;
        psi.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["NETSH_STATE"] = Path.Combine(Root, "netsh-rules.txt");
        _service = Process.Start(psi)!;
        _service.OutputDataReceived += (_, _) => { };
        _service.ErrorDataReceived += (_, _) => { };
        _service.BeginOutputReadLine();
        _service.BeginErrorReadLine();

        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            try { if ((await Client.SendAsync(IpcCommand.Ping)).Ok) return; } catch { }
            await Task.Delay(250);
        }
        throw new InvalidOperationException("the service did not answer Ping");
    }

    /// <summary>Forgets every install: an empty state folder, a plain hosts file, and a config that
    /// fetches lists from this fixture's listener.</summary>
    public void Reset(Action<GuardianConfig>? configure = null)
    {
        // The service may be writing a file into it (an alert, the log) while it goes.
        for (var attempt = 0; Directory.Exists(StateDir); attempt++)
        {
            try { Directory.Delete(StateDir, recursive: true); }
            catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
        }
        Directory.CreateDirectory(StateDir);
        File.WriteAllText(HostsFile, "127.0.0.1 localhost\n10.1.2.3 printer.lan\n");
        var config = new GuardianConfig { ListBaseUrl = ListBaseUrl, AdListUrl = ListBaseUrl + "ads.txt" };
        configure?.Invoke(config);
        config.Save();
    }

    /// <summary>A fresh install with <see cref="Password"/>; returns the install reply.</summary>
    public async Task<IpcResponse> InstallFreshAsync(Action<InstallSettings>? settings = null, Action<GuardianConfig>? configure = null)
    {
        Reset(configure);
        var s = new InstallSettings { CoolingOffHours = 24, Categories = new() { BlockCategory.Adult } };
        settings?.Invoke(s);
        var reply = await Client.SendAsync(IpcCommand.Install, new InstallRequest { Settings = s, PartnerPassword = s.RemoteGuardian ? "" : Password });
        Assert.True(reply.Ok, reply.Error);
        return reply;
    }

    public Task<IpcResponse> Send(IpcCommand command, object? payload = null) => Client.SendAsync(command, payload);

    public async Task<T> Get<T>(IpcCommand command, object? payload = null)
    {
        var (ok, data, error) = await Client.SendAsync<T>(command, payload);
        Assert.True(ok, error);
        return data!;
    }

    public string Hosts() => File.ReadAllText(HostsFile);

    private void StartListServer()
    {
        for (var port = 18080; ; port++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (HttpListenerException) { continue; }
            _lists = listener;
            ListBaseUrl = $"http://127.0.0.1:{port}/lists/";
            break;
        }
        _ = Task.Run(async () =>
        {
            while (_lists.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _lists.GetContextAsync(); } catch { return; }
                var name = ctx.Request.Url!.AbsolutePath.Replace("/lists/", "");
                if (Lists.TryGetValue(name, out var text))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Guardian.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Guardian.sln not found");
    }

    public Task DisposeAsync()
    {
        try { _service?.Kill(entireProcessTree: true); _service?.WaitForExit(10000); } catch { }
        try { _lists?.Stop(); } catch { }
        try { Directory.Delete(Root, recursive: true); } catch { }
        return Task.CompletedTask;
    }
}

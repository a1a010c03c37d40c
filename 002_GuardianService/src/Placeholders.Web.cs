// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
using System.Net;
using Guardian.Core;
#pragma warning disable CS8618
namespace Guardian.Service
{
    public static class BrowserPolicyManager
    {
        public static void ApplyDohOff() { }
        public static void ApplyExtensionForceInstall(string? id, string? url) { }
        public static void Remove() { }
        public static bool IsDohDisabled() => false;
    }
    public static class CertificateAuthority { public static void EnsureTrust() { } public static void RemoveTrust() { } }
    public sealed class BlockPageServer : IAsyncDisposable
    {
        public BlockPageServer(bool enableHttpsBlock) { }
        public void Start() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
    public static class BlockCounter { public static void Increment() { } }

}

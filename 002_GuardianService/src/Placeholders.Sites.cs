// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
using Guardian.Core;
#pragma warning disable CS8618
namespace Guardian.Service
{
    public sealed class AppBlocker : IDisposable
    {
        public void Start() { }
        public void UpdateRules(List<BlockedApp> rules) { }
        public void Dispose() { }
    }
}

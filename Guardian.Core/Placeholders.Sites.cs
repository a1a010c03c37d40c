// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
namespace Guardian.Core;
#pragma warning disable CS8618
public static class AppIdentity { public static BlockedApp FromExecutable(string path) => throw new NotImplementedException(); }

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Guardian.Core;

namespace Guardian.App
{
    /// <summary>
    /// Native WPF auto-update.
    ///
    /// Trust model:
    ///   - Metadata: GET latest-release. Version/hashes are plain JSON
    ///     fields.
    ///   - Artifact: SHA-256 and Ed25519 signature verified against
    ///     <see cref="PublicKeyB64"/> BEFORE anything is written or
    ///     executed.
    ///
    /// The number compared against the feed is the assembly's own
    /// AssemblyMetadata("VersionCode").
    ///
    /// The verified in-memory artifact is installed according to its
    /// type (EXE or MSI); any other type fails closed.
    /// </summary>
    public sealed class Updater
    {
        // Ed25519 public key that update artifacts are signed with.
        public const string PublicKeyB64 = "hsKc1CrsDPUlAe/vf3OC4B0RlQfnHOA6u5WNKLs4JA4=";
        private const string Endpoint = "https://updates.example/functions/v1/latest-release?platform=windows";
        private const string AnonKey = "YOUR_ANON_KEY";

        // Single shared HttpClient for this class.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>This binary's own <c>AssemblyMetadata("VersionCode")</c>.
        /// Null if the metadata attribute is missing or malformed, in which
        /// case the launch check does nothing.</summary>
        public static int? CurrentVersionCode
        {
            get
            {
                var meta = Assembly.GetExecutingAssembly()
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "VersionCode");
                // A missing attribute or a value that is not an integer gives null, and the launch
                // check then stops before any network call.
                return meta is not null && int.TryParse(meta.Value, out int vc) ? vc : null;
            }
        }

        public async Task CheckOnLaunchAsync()
        {
            // Errors in the launch check are only logged and never reach the caller, so a failed
            // update check cannot break startup.
            try { await CheckAsync(); }
            catch (Exception ex) { App.Log("Updater", ex); }
        }

        private async Task CheckAsync()
        {
            int? current = CurrentVersionCode;
            if (current is null) return;

            var info = await FetchLatestAsync();
            if (info is null) return;

            switch (UpdateChecker.Decide(current, info))
            {
                case UpdateDecision.Optional:
                    // Only an optional update shows the prompt. Declining skips the update with no
                    // further action.
                    if (PromptToUpdate(info)) await ApplyAsync(info, prompted: true);
                    break;
                case UpdateDecision.Forced:
                    // A forced update installs without asking. Because prompted is false, failures
                    // are only logged and no message box is shown.
                    await ApplyAsync(info, prompted: false);
                    break;
                default:
                    break;
            }
        }

        private async Task<ReleaseInfo?> FetchLatestAsync()
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {AnonKey}");
            req.Headers.TryAddWithoutValidation("apikey", AnonKey);
            using var resp = await Http.SendAsync(req);
            // A non-success status counts as "no update" and is not treated as an error.
            if (!resp.IsSuccessStatusCode) return null;
            return ReleaseInfo.Parse(await resp.Content.ReadAsStringAsync());
        }

        private static bool PromptToUpdate(ReleaseInfo info)
        {
            var notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : $"\n\n{info.Notes}";
            var r = MessageBox.Show($"Guardian {info.Version} is available.{notes}\n\nInstall it now?",
                "Guardian update", MessageBoxButton.YesNo, MessageBoxImage.Information);
            return r == MessageBoxResult.Yes;
        }

        private async Task ApplyAsync(ReleaseInfo info, bool prompted)
        {
            byte[] artifact;
            try
            {
                // Download errors are caught here, so a network failure shows the message only
                // when the user was asked.
                artifact = await DownloadAsync(info.DownloadUrl);
            }
            catch (Exception ex)
            {
                App.Log("Updater.download", ex);
                Fail("Update download failed.", prompted);
                return;
            }

            // SHA-256 against the hash the feed reported. Either this or
            // the signature check failing aborts the install before the
            // payload is written or executed.
            if (!string.Equals(Ed25519Verifier.Sha256Hex(artifact), info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Fail("Update failed its integrity check.", prompted);
                return;
            }

            // Ed25519 detached-signature gate over the in-memory artifact
            // bytes; write/execute is deferred until after this passes.
            if (!Ed25519Verifier.Verify(artifact, info.Ed25519Sig, PublicKeyB64))
            {
                Fail("Update signature invalid — refusing to install.", prompted);
                return;
            }

            // Materialize only after checksum and signature verification pass.
            try
            {
                InstallVerifiedArtifact(artifact, info);
            }
            catch (Exception ex)
            {
                App.Log("Updater.install", ex);
                // The exception message is shown to the user, including the unsupported-type
                // message thrown above.
                Fail($"Update install failed: {ex.Message}", prompted);
            }
        }

        private static async Task<byte[]> DownloadAsync(string url)
        {
            using var resp = await Http.GetAsync(url);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync();
        }

        // Writes the verified installer to a temp folder, starts it elevated
        // (MSI via msiexec, EXE silently) and shuts the app down. Any other
        // artifact type fails closed.
        private static void InstallVerifiedArtifact(byte[] artifact, ReleaseInfo info)
        {
            // The installer type comes from the download URL's path, not its query, so an EXE or
            // MSI URL that has a query string is still recognised. Any other extension throws, and
            // the throw is reported as an install failure.
            string extension = Path.GetExtension(new Uri(info.DownloadUrl).AbsolutePath).ToLowerInvariant();
            bool installerFileSupported = extension == ".exe" || extension == ".msi";
            if (!installerFileSupported)
            {
                throw new NotSupportedException($"unsupported update artifact '{extension}' — install step pending implementation");
            }

            var dir = Path.Combine(Path.GetTempPath(), "Guardian.Update");
            Directory.CreateDirectory(dir);
            // Keeps only letters, digits, '.' and '-' from the feed's version, so it cannot add
            // path separators or quotes to the installer file name or to the msiexec argument.
            var version = new string($"{info.Version}".Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
            var installer = Path.Combine(dir, $"GuardianSetup-{version}{extension}");
            File.WriteAllBytes(installer, artifact);

            // Both branches set UseShellExecute so that the "runas" verb applies and the installer
            // runs elevated. An MSI runs through msiexec with basic UI, and an EXE gets the /S
            // switch.
            ProcessStartInfo psi = extension switch
            {
                ".msi" => new ProcessStartInfo("msiexec.exe", $"/i \"{installer}\" /qb") { UseShellExecute = true, Verb = "runas" },
                _      => new ProcessStartInfo(installer, "/S") { UseShellExecute = true, Verb = "runas" },
            };
            Process.Start(psi);
            // Shutdown is called right after Process.Start. It does not wait for the installer, so
            // the installer runs while the app closes.
            System.Windows.Application.Current.Shutdown();
        }

        private static void Fail(string message, bool prompted)
        {
            App.Log("Updater", new Exception(message));
            // The same text always goes to the log. The dialog appears only when the user answered
            // the prompt.
            if (prompted) MessageBox.Show(message, "Guardian update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

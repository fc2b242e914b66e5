/*
 * Checks for updates and launches the game from the launcher window, and declares the data types,
 * version logic and release-signature check that this flow uses. CheckForUpdates takes one of two
 * paths. It can sync from a manifest. Otherwise it compares an online version string with the
 * local version file and installs game files when they differ. PlayButton_Click verifies
 * integrity, writes options, takes a named mutex, starts the game and shuts the launcher down. The
 * shared fields preferZip, Status, buildDir and versionFile tie these steps together.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AwakeningLauncher
{
    public partial class MainWindow : Window
    {
        // ── Economia ──
        public sealed class EconomyData
        {
            public string donationsOpenAt { get; set; }
            public EcoGaugeData gauge { get; set; }
            public List<EcoTierData> donationTiers { get; set; }
        }
        public sealed class EcoGaugeData
        {
            public double current { get; set; }
            public double target { get; set; }
            public string currency { get; set; }
        }
        public sealed class EcoTierData
        {
            public int donation { get; set; }
            public int coinsBase { get; set; }
            public string bonus { get; set; }
            public int coinsTotal { get; set; }
            public string badge { get; set; }
        }
        /// <summary>
        /// Holds the same five tier fields as EcoTierData, but every value is a string ready for
        /// display instead of numeric.
        /// </summary>
        public sealed class EcoTierRow
        {
            public string DonationText { get; set; }
            public string CoinsBaseText { get; set; }
            public string Bonus { get; set; }
            public string CoinsTotalText { get; set; }
            public string Badge { get; set; }
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it; every exception is caught here, logged,
        /// and shown to the user, with Status set to failed.
        /// </summary>
        private async void CheckForUpdates()
        {
            Log("CheckForUpdates begin");
            Status = LauncherStatus.checking;
            try
            {
                // A missing build directory forces a full zip download even when no zip was
                // requested.
                bool fullZip = preferZip || !Directory.Exists(buildDir);
                // preferZip is read once and then cleared, so a zip request applies to a single
                // check only.
                preferZip = false;
                if (!fullZip)
                {
                    LManifest manifest = await TryGetManifest();
                    if (manifest != null)
                    {
                        // A manifest sync ends the method here; only a null manifest falls through
                        // to the version-file comparison below.
                        await SyncFromManifest(manifest);
                        return;
                    }
                    Log("Sin manifest, usando descarga completa (zip).");
                }
                else
                {
                    Log($"Instalacion completa: descarga por zip (build existe={Directory.Exists(buildDir)}).");
                }

                using var http = new HttpClient();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
                http.Timeout = TimeSpan.FromSeconds(30);
                Log("GET " + versionUrl);
                string onlineStr = (await http.GetStringAsync(versionUrl)).Trim();
                Log("version online = '" + onlineStr + "'");
                // Inside this namespace, Version means the local struct, not System.Version.
                Version online = new Version(onlineStr);
                if (File.Exists(versionFile))
                {
                    Version local = new Version(File.ReadAllText(versionFile).Trim());
                    _gameVersionStr = local.ToString();
                    RefreshVersionLabels();
                    // Any difference triggers a reinstall, including an online version older than
                    // the local one, because IsDifferentThan ignores ordering.
                    if (online.IsDifferentThan(local))
                    {
                        await InstallGameFiles(true, online);
                    }
                    else
                    {
                        Status = LauncherStatus.ready;
                        // Equal versions still run an integrity check after Status becomes ready.
                        await RunOpenIntegrityCheckAsync();
                    }
                }
                else
                {
                    await InstallGameFiles(false, online);
                }
            }
            catch (Exception ex)
            {
                Log("CheckForUpdates EX: " + ex.GetType().Name + ": " + ex.Message);
                Status = LauncherStatus.failed;
                StatusText.Text = "Error: " + ex.Message;
                MessageBox.Show("Error verificando actualizaciones:\n" + ex.Message, "Awakening Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns true only when the user accepts the prompt and the update download finishes
        /// without throwing. A network error, a parse error or a refusal returns false.
        /// </summary>
        private async Task<bool> CheckLauncherSelfUpdate()
        {
            try
            {
                using var http = new HttpClient();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
                http.Timeout = TimeSpan.FromSeconds(15);
                Log("GET " + launcherVersionUrl);
                var json = await http.GetStringAsync(launcherVersionUrl);
                string latestStr = json.Trim();
                Version latest = new Version(latestStr);
                Version local = new Version(LAUNCHER_VERSION);
                Log($"launcher version local={local} online={latest}");
                // Uses ordering rather than plain difference, so an older online launcher is never
                // offered.
                if (!latest.IsNewerThan(local)) return false;

                var confirm = MessageBox.Show(this, Loc("lu_prompt"), Loc("lu_title"), MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (confirm != MessageBoxResult.Yes)
                {
                    Log("launcher update rechazado por el usuario");
                    return false;
                }
                // The same client is passed on, so its 15-second timeout applies to each request
                // of the download as well.
                await DownloadAndApplyLauncherUpdate(http);
                return true;
            }
            catch (Exception ex)
            {
                Log("CheckLauncherSelfUpdate EX: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing version file reports an update without any network call; unlike
        /// CheckForUpdates, exceptions here reach the caller.
        /// </summary>
        private async Task<bool> IsGameUpdateAvailable()
        {
            if (!File.Exists(versionFile)) return true;
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
            http.Timeout = TimeSpan.FromSeconds(20);
            string onlineStr = (await http.GetStringAsync(versionUrl)).Trim();
            Version online = new Version(onlineStr);
            Version local = new Version(File.ReadAllText(versionFile).Trim());
            return online.IsDifferentThan(local);
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Play works only when the executable exists and Status is ready; in the failed state
            // a click restarts the online startup flow instead.
            if (File.Exists(gameExe) && Status == LauncherStatus.ready)
            {
                PlayButton.IsEnabled = false;
                StatusText.Text = Loc("verifying");
                bool intact = await VerifyGameIntegrityAsync();
                PlayButton.IsEnabled = true;
                if (!intact)
                {
                    StatusText.Text = Loc("ready");
                    MessageBox.Show(this, Loc("integrity_fail"), "Helbreath Awakening", MessageBoxButton.OK, MessageBoxImage.Warning);
                    preferZip = false;
                    // Called without await, so this handler returns while the repair check runs on
                    // its own.
                    CheckForUpdates();
                    return;
                }
                StatusText.Text = Loc("ready");
                WriteGameOptions();
                try
                {
                    // Stores the launcher's own executable path in the build folder, or an empty
                    // file when ProcessPath is null; write errors are ignored so launching
                    // continues.
                    File.WriteAllText(Path.Combine(buildDir, "launcher.path"), Environment.ProcessPath ?? "");
                }
                catch { }
                try
                {
                    // Created with initial ownership and kept in a field; the createdNew result is
                    // discarded.
                    _gateMutex = new Mutex(true, GATE_MUTEX, out _);
                    Log("gate mutex creado");
                }
                catch (Exception ex)
                {
                    Log("gate mutex EX: " + ex.Message);
                }
                try
                {
                    Process.Start(new ProcessStartInfo(gameExe) { WorkingDirectory = buildDir, UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    Log("Process.Start juego EX: " + ex.Message);
                    MessageBox.Show(this, "No se pudo iniciar el juego:\n" + ex.Message, "Helbreath Awakening", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The mutex is released only when the game fails to start; on success the
                    // launcher shuts down still holding it.
                    try { _gateMutex?.ReleaseMutex(); } catch { }
                    _gateMutex = null;
                    return;
                }
                Application.Current.Shutdown();
            }
            else if (Status == LauncherStatus.failed)
            {
                await RunOnlineStartupFlow();
            }
        }
    }

    /// <summary>
    /// Three short parts compared numerically, so 1.10.0 is newer than 1.9.5. A string comparison
    /// would order them the other way.
    /// </summary>
    internal struct Version
    {
        private readonly short major;
        private readonly short minor;
        private readonly short subMinor;

        internal Version(short major, short minor, short subMinor)
        {
            this.major = major;
            this.minor = minor;
            this.subMinor = subMinor;
        }

        /// <summary>
        /// Missing or unparseable parts become 0: "1.2" gives 1.2.0 and "1.x.3" gives 1.0.3. A part
        /// above 32767 also fails short.TryParse and becomes 0.
        /// </summary>
        internal Version(string s)
        {
            string[] parts = s.Split('.');
            major = parts.Length > 0 && short.TryParse(parts[0], out short ma) ? ma : (short)0;
            minor = parts.Length > 1 && short.TryParse(parts[1], out short mi) ? mi : (short)0;
            subMinor = parts.Length > 2 && short.TryParse(parts[2], out short sm) ? sm : (short)0;
        }

        internal bool IsDifferentThan(Version o)
            => major != o.major || minor != o.minor || subMinor != o.subMinor;

        /// <summary>
        /// Compares parts in order from major to subMinor; the first larger part decides, and equal
        /// versions return false.
        /// </summary>
        internal bool IsNewerThan(Version o)
        {
            if (major > o.major) return true;
            if (major == o.major && minor > o.minor) return true;
            return major == o.major && minor == o.minor && subMinor > o.subMinor;
        }

        public override string ToString() => $"{major}.{minor}.{subMinor}";

        internal static Version zero = new Version(0, 0, 0);
    }

    // Manifest local
    internal class LManifest
    {
        public string version { get; set; }
        public List<LFile> files { get; set; }
    }
    internal class LFile
    {
        /// <summary>
        /// Entry in the manifest, with a path, a sha string and a size; size is a long, so files
        /// larger than 2 GB fit.
        /// </summary>
        public string path { get; set; }
        public string sha { get; set; }
        public long size { get; set; }
    }

    // ── Firma Ed25519 de releases ────────────────────
    // El launcher verifica con esta clave PUBLICA embebida (solo verifica, no firma).
    internal static class UpdateSecurity
    {
        public const string PublicKeyB64 = "jYE0RLfuAl4ETBr3MOnDGhyQeQPQf2hWTfpf0pYpXwA=";

        // true si hay clave publica embebida.
        public static bool Enabled => !string.IsNullOrWhiteSpace(PublicKeyB64);

        /// <summary>
        /// Returns false when there is no signature. It also returns false when decoding the
        /// signature, decoding the key or building the key throws, so callers get a simple yes or
        /// no.
        /// </summary>
        public static bool Verify(byte[] data, string sigB64)
        {
            if (!Enabled) return false;
            if (string.IsNullOrWhiteSpace(sigB64)) return false;
            try
            {
                byte[] sig = Convert.FromBase64String(sigB64.Trim());
                byte[] pub = Convert.FromBase64String(PublicKeyB64);
                // Reads the Ed25519 public key from offset 0 of the decoded bytes.
                var pubKey = new Ed25519PublicKeyParameters(pub, 0);
                var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
                verifier.Init(false, pubKey);
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(sig);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the whole file into memory before verifying it.
        /// </summary>
        public static bool VerifyFile(string path, string sigB64)
            => Verify(File.ReadAllBytes(path), sigB64);

        // Obtiene la firma (base64) publicada en "<url>.sig". null si no existe.
        public static async Task<string> FetchSig(HttpClient http, string url)
        {
            // Returns null both for a non-success status and for a network exception, so callers
            // cannot tell a missing signature from a failed request.
            try
            {
                using var r = await http.GetAsync(url + ".sig");
                if (!r.IsSuccessStatusCode) return null;
                return (await r.Content.ReadAsStringAsync()).Trim();
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Each state has an explicit numeric value.
    /// </summary>
    internal enum LauncherStatus
    {
        ready = 0,
        failed = 1,
        downloadingGame = 2,
        downloadingUpdate = 3,
        checking = 4,
        installing = 5,
    }
}

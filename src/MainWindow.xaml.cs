/*
 * Runs the launcher window. The constructor resolves the launcher folder and a per-user install
 * folder under local application data, moves an older Program Files install there, and reads URL
 * overrides from launcher.cfg before setting the checking status. The Status setter drives the
 * play button, progress bar and status text, and in autoplay mode it clicks play once on reaching
 * ready. Game files arrive in one of two ways: as one zip, signature-checked when UpdateSecurity
 * is enabled and then extracted over the Build folder, or from a manifest whose files are hashed,
 * fetched in parallel into .tmp files, checked by SHA-256 and moved into place. Both paths then
 * refresh the version file, labels, local manifest copy and wrapper, and a once-per-session
 * integrity check can start a repair through CheckForUpdates.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Generic;

namespace AwakeningLauncher;

public partial class MainWindow : Window
{
    // URL de reporte de crash hardcodeada (no editable por el player).
    private const string CRASH_URL = "https://game-portal.example/api/crash";
    private const string ECONOMY_URL = "https://game-portal.example/api/economy";
    private const string VERSION_URL = "https://game-portal.example/updates/version";
    private const string GAME_ZIP_URL = "https://game-portal.example/updates/Build.zip";
    private const string MANIFEST_URL = "https://game-portal.example/updates/manifest.json";
    private const string FILES_BASE_URL = "https://game-portal.example/updates/files/";
    private const string LAUNCHER_VERSION_URL = "https://game-portal.example/updates/launcher_version";
    private const string LAUNCHER_EXE_URL = "https://game-portal.example/updates/AwakeningLauncher.exe";
    private const string LAUNCHER_VERSION = "1.2.11";
    /// <summary>
    /// Read from rootPath by LoadConfig; each recognised key in it replaces one of the URL fields
    /// declared further down.
    /// </summary>
    private const string CONFIG_FILE = "launcher.cfg";

    private readonly string rootPath;            // carpeta del launcher (y settings/config)
    private readonly string installRoot;         // %LocalAppData%\DordaNia
    /// <summary>
    /// All five paths are derived from installRoot in the constructor. gameZip exists only while a
    /// zip install is running, and localManifestPath holds the last synced manifest that
    /// VerifyGameIntegrityAsync hashes against.
    /// </summary>
    private readonly string versionFile;
    private readonly string gameZip;
    private readonly string buildDir;
    private readonly string gameExe;
    private readonly string localManifestPath;

    // ===== Redes =====
    private const string WEBSITE_URL = "https://game-portal.example";
    private const string DISCORD_URL = "https://discord.gg/example";

    // ===== Persistencia de opciones (settings.cfg) =====
    private const string SETTINGS_FILE = "settings.cfg";
    private bool optWindowed;
    private bool optStretch;
    private bool optVSync;
    /// <summary>
    /// Set in the constructor to settings.cfg beside the launcher, not under installRoot, so
    /// options live with the launcher rather than with the game install.
    /// </summary>
    private string settingsPath;

    // ===== Dependencias =====
    // DirectX Web Setup / VC++ x86 Redist.
    private const string DXWEBSETUP_URL =
        "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe";
    private const string VCREDIST_X86_URL = "https://aka.ms/vs/17/release/vc_redist.x86.exe";

    /// <summary>
    /// Starts as checking; assigning the field directly would skip the UI updates done by the
    /// Status setter.
    /// </summary>
    private LauncherStatus _status = LauncherStatus.checking;
    /// <summary>
    /// Every assignment touches WPF controls, so it must happen on the UI thread; the async methods
    /// in this class set it after awaits that resume on the window's dispatcher context.
    /// </summary>
    internal LauncherStatus Status
    {
        get => _status;
        set
        {
            _status = value;

            // The four in-progress states count as busy and disable play; the failed and ready
            // cases below then re-enable the button explicitly.
            var busy = _status == LauncherStatus.downloadingGame
                    || _status == LauncherStatus.downloadingUpdate
                    || _status == LauncherStatus.checking
                    || _status == LauncherStatus.installing;

            PlayButton.IsEnabled = !busy || _status == LauncherStatus.failed;
            // Reset on every state change; the cases below only toggle visibility, and the zip
            // install switches it off once extraction is done.
            DownloadProgress.IsIndeterminate = true;

            switch (_status)
            {
                case LauncherStatus.ready:
                    PlayButton.Content = Loc("play");
                    PlayButton.IsEnabled = true;
                    DownloadProgress.Visibility = Visibility.Collapsed;
                    StatusText.Text = Loc("ready");
                    // _autoPlayed makes autoplay fire only on the first ready; later transitions
                    // to ready, such as after an automatic repair, do not launch the game again.
                    if (_autoPlay && !_autoPlayed)
                    {
                        _autoPlayed = true;
                        // BeginInvoke queues the click so it runs after this setter has returned,
                        // instead of re-entering PlayButton_Click from inside a state change.
                        Dispatcher.BeginInvoke(new Action(() => PlayButton_Click(this, null)));
                    }
                    break;

                case LauncherStatus.installing:
                    PlayButton.Content = Loc("installing");
                    DownloadProgress.Visibility = Visibility.Visible;
                    StatusText.Text = Loc("installing_status");
                    break;

                // StatusText is left untouched here so the caller can write the error;
                // InstallGameFiles sets "Error: ..." right after switching to failed.
                case LauncherStatus.failed:
                    PlayButton.Content = Loc("retry");
                    PlayButton.IsEnabled = true;
                    DownloadProgress.Visibility = Visibility.Collapsed;
                    break;

                case LauncherStatus.downloadingGame:
                    PlayButton.Content = Loc("downloading");
                    DownloadProgress.Visibility = Visibility.Visible;
                    StatusText.Text = Loc("dl_game");
                    break;

                case LauncherStatus.downloadingUpdate:
                    PlayButton.Content = Loc("updating");
                    DownloadProgress.Visibility = Visibility.Visible;
                    StatusText.Text = Loc("dl_update");
                    break;

                // Progress visibility is left as it was, so a bar shown by an earlier state stays
                // visible while checking.
                case LauncherStatus.checking:
                    PlayButton.Content = Loc("checking");
                    StatusText.Text = Loc("checking_status");
                    break;
            }
        }
    }

    private string optWrapper = "dx11";
    private bool optMusic = true;
    private string optLang = "es";
    /// <summary>
    /// Set by the --autoplay argument in the constructor and read only in the ready case of Status.
    /// </summary>
    private bool _autoPlay;
    private bool _autoPlayed;
    // Se pasa a zip si el manifest directo falla (-> true). Por defecto se usa
    // el manifest directo; el zip queda como fallback.
    private bool preferZip = false;

    // ===== Descarga paralela del update =====
    // El zip llega en un solo stream (1 sola conexion TCP).
    // Bajar los archivos en paralelo aprovecha mejor el ancho de banda del usuario.
    private const int DOWNLOAD_CONCURRENCY = 6;
    /// <summary>
    /// Byte counter shared by the concurrent DownloadOneAsync calls, so it is only changed through
    /// Interlocked; it is reset to zero before each parallel update.
    /// </summary>
    private long _dlDoneBytes;

    // ===== Check de integridad: por archivo, SOLO al abrir el launcher
    // (no en cada partida).
    private bool _openVerifyDone;

    // ===== Anti doble instancia =====
    private const string GATE_MUTEX = "HBAwakeningLauncherGate";
    private Mutex? _gateMutex;

    // ===== Galeria de videos =====
    private string? _videoCacheDir;
    private int _heroVidIndex;
    private DispatcherTimer? _heroVidTimer;

    private readonly List<string> _heroUrls = new();
    private readonly Dictionary<int, string> _heroCache = new();
    private readonly object _heroLock = new();

    // ===== Media del sitio =====
    private const string MEDIA_BASE_URL = "https://game-portal.example/assets/media/";
    private MediaPlayer? _music;
    private bool _bgFront = true;
    private bool _bgFirst = true;
    private bool _musicOn = true;
    private bool _lbPlaying;

    // ===== Carrusel (16 imagenes, alternado A/B) =====
    private const int CAR_COUNT = 16;
    private int _carIndex;
    private readonly List<ImageSource?> _carImgs = new();
    private bool _carFront = true;
    private DispatcherTimer? _carTimer;
    private readonly Dictionary<string, Border> _langRows = new();

    // ===== Countdown a apertura de economia =====
    private const string ECO_FALLBACK_OPEN = "2026-07-28T12:00:00-03:00";
    private DispatcherTimer? _ecoTimer;
    private DateTimeOffset _ecoTarget;
    private bool _economyLoaded;
    private readonly List<TextBlock> _ecoTexts = new();
    private bool _ecoTextsCollected;

    /// <summary>
    /// Stays at this value until an install or sync writes a version; each such write is followed
    /// by RefreshVersionLabels.
    /// </summary>
    private string _gameVersionStr = "0.0.0";

    /// <summary>
    /// These fields start from the constants above and LoadConfig can replace each one; the
    /// download code shown here reads the fields, not the constants.
    /// </summary>
    private string versionUrl = VERSION_URL;
    private string gameZipUrl = GAME_ZIP_URL;
    private string manifestUrl = MANIFEST_URL;
    private string filesBaseUrl = FILES_BASE_URL;
    private string launcherVersionUrl = LAUNCHER_VERSION_URL;
    private string launcherExeUrl = LAUNCHER_EXE_URL;

    // Log a archivo desde el primer instante.
    private static void Log(string s)
    {
        // Every failure is swallowed, so logging can never throw into a caller; each line gets a
        // millisecond timestamp.
        try { System.IO.File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {s}\r\n"); } catch { }
    }

    public MainWindow()
    {
        // Empties the log on each start, so the file only holds the current session.
        try { System.IO.File.WriteAllText(LogPath, ""); } catch { }
        Log("MainWindow ctor start");

        // Has to run before any Status assignment or option refresh, because those touch the named
        // controls it creates.
        InitializeComponent();

        // Modo autoplay: arranca, verifica/actualiza y lanza el juego solo.
        foreach (var a in Environment.GetCommandLineArgs())
            if (string.Equals(a, "--autoplay", StringComparison.OrdinalIgnoreCase))
                _autoPlay = true;

        // ROOT = carpeta del launcher (donde viven launcher.cfg y settings.cfg).
        // InstallRoot = %LocalAppData%\DordaNia, donde vive la carpeta Build/ con el juego real.
        rootPath = AppDomain.CurrentDomain.BaseDirectory;

        // Removes a file named like the running executable plus ".old", if one exists beside it.
        CleanupSelfUpdateLeftover();

        installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DordaNia");

        // Every game path hangs off installRoot; only settingsPath, set below, stays beside the
        // launcher.
        versionFile = Path.Combine(installRoot, "Version.txt");
        gameZip = Path.Combine(installRoot, "Build.zip");
        buildDir = Path.Combine(installRoot, "Build");
        gameExe = Path.Combine(buildDir, "DordaNia.exe");
        localManifestPath = Path.Combine(installRoot, "manifest.local.json");
        settingsPath = Path.Combine(rootPath, SETTINGS_FILE);

        // Migracion silenciosa desde Program Files -> LocalAppData.
        TryMigrateFromProgramFiles();

        Log("rootPath=" + rootPath);

        // The config is read before any network call, so URL overrides apply to every request made
        // later.
        LoadConfig();
        LoadSettings();
        ApplyLanguage();
        RefreshOptionButtons();
        InitCarousel();

        // Assigned last, once the controls exist, so the window opens showing the checking text.
        Status = LauncherStatus.checking;

        Log("versionUrl=" + versionUrl);
        Log("gameZipUrl=" + gameZipUrl);
        Log("MainWindow ctor end");
    }

    /// <summary>
    /// Environment.ProcessPath can be null, so the main module's file name is used as a fallback;
    /// any error is only logged and startup continues.
    /// </summary>
    private static void CleanupSelfUpdateLeftover()
    {
        try
        {
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
            var backup = exe + ".old";
            if (File.Exists(backup)) File.Delete(backup);
        }
        catch (Exception ex) { Log("CleanupSelfUpdateLeftover EX: " + ex.Message); }
    }

    /// <summary>
    /// Runs only while installRoot does not exist, so the move happens at most once. If
    /// Directory.Move throws, for example across volumes, the error is logged and installRoot stays
    /// absent.
    /// </summary>
    private void TryMigrateFromProgramFiles()
    {
        try
        {
            if (Directory.Exists(installRoot)) return; // ya migrado
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "DordaNia");
            if (!Directory.Exists(legacy)) return;
            Directory.Move(legacy, installRoot);
            Log("install migrado Program Files -> LocalAppData");
        }
        catch (Exception ex) { Log("migracion PF->LocalAppData fallo (se redescargara limpio): " + ex.Message); }
    }

    private void LoadConfig()
    {
        var cfg = Path.Combine(rootPath, CONFIG_FILE);
        if (!File.Exists(cfg)) return;

        foreach (var line in File.ReadAllLines(cfg))
        {
            var t = line.Trim();
            // Blank lines and lines starting with '#' are skipped as comments.
            if (t.Length == 0 || t.StartsWith("#")) continue;
            var idx = t.IndexOf('=');
            // idx is -1 when there is no '=' and 0 for an empty key such as "=x"; both lines are
            // skipped.
            if (idx <= 0) continue;
            var key = t.Substring(0, idx).Trim();
            var val = t.Substring(idx + 1).Trim();

            if (key.Equals("version_url", StringComparison.OrdinalIgnoreCase)) versionUrl = val;
            else if (key.Equals("game_zip_url", StringComparison.OrdinalIgnoreCase)) gameZipUrl = val;
            else if (key.Equals("manifest_url", StringComparison.OrdinalIgnoreCase)) manifestUrl = val;
            else if (key.Equals("files_base_url", StringComparison.OrdinalIgnoreCase)) filesBaseUrl = val;
            else if (key.Equals("launcher_version_url", StringComparison.OrdinalIgnoreCase)) launcherVersionUrl = val;
            else if (key.Equals("launcher_exe_url", StringComparison.OrdinalIgnoreCase)) launcherExeUrl = val;
        }
    }

    // ===== lógica =====
    private async Task InstallGameFiles(bool isUpdate, Version onlineVersion)
    {
        try
        {
            Log($"InstallGameFiles isUpdate={isUpdate} ver={onlineVersion}");
            // Chooses the downloading or updating label from isUpdate; this also sets play to
            // disabled for the length of the transfer.
            Status = isUpdate ? LauncherStatus.downloadingUpdate : LauncherStatus.downloadingGame;
            Directory.CreateDirectory(installRoot);

            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");

            // Pins the request to HTTP/1.1 exactly; with RequestVersionExact, the request fails
            // instead of negotiating another version.
            using var req = new HttpRequestMessage(HttpMethod.Get, gameZipUrl)
            {
                Version = HttpVersion.Version11,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact
            };
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
            // 80 KB chunks instead of being buffered in memory.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;

            using var net = await resp.Content.ReadAsStreamAsync();
            // The inner using closes the file before the signature check and extraction open it
            // again.
            using (var fs = new FileStream(gameZip, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = await net.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read);
                }
            }
            Log("Descarga finalizada, verificando firma...");
            DownloadProgress.IsIndeterminate = true;
            // When enabled, the zip's signature is fetched and verified on the thread pool. A
            // false result deletes the zip and throws, which lands in the catch below and sets
            // failed.
            if (UpdateSecurity.Enabled)
            {
                var sig = await UpdateSecurity.FetchSig(http, gameZipUrl);
                bool ok = await Task.Run(() => UpdateSecurity.VerifyFile(gameZip, sig!));
                if (!ok)
                {
                    try { File.Delete(gameZip); } catch { }
                    throw new Exception("Firma de Build.zip invalida o ausente. Instalacion abortada por seguridad.");
                }
            }

            // Runs on the thread pool. The old Build folder is deleted first, so files missing
            // from the new archive do not survive. Entries are extracted relative to installRoot
            // with overwrite, so gameExe is found only if the archive holds its files under
            // Build/.
            await Task.Run(() =>
            {
                if (Directory.Exists(buildDir))
                    Directory.Delete(buildDir, true);

                ZipFile.ExtractToDirectory(gameZip, installRoot, true);
                File.Delete(gameZip);
            });

            DownloadProgress.IsIndeterminate = false;
            // The version file is written only after extraction succeeded, so an interrupted
            // install does not record the new version.
            File.WriteAllText(versionFile, onlineVersion.ToString());
            _gameVersionStr = onlineVersion.ToString();
            RefreshVersionLabels();

            // Guardar manifest limpio y aplicar wrapper
            try
            {
                // Fetches the manifest after a zip install so it becomes the baseline for later
                // integrity checks; any failure keeps whatever local manifest was there before.
                var man = await TryGetManifest();
                if (man is not null) SaveLocalManifest(man);
            }
            catch { /* manifest opcional: la proxima pasada comprobara */ }
            await ApplyWrapperSelection();
            Status = LauncherStatus.ready;

            // archivos limpios y manifest guardado: verificacion base por archivo
            await RunOpenIntegrityCheckAsync();
            Log("Listo");
        }
        catch (Exception ex)
        {
            // Logs the whole InnerException chain, outermost first, so nested HTTP or IO causes
            // reach the log.
            for (var e = ex; e != null; e = e.InnerException!) Log("InstallGameFiles EX: " + e.GetType().FullName + ": " + e.Message);
            Status = LauncherStatus.failed;
            StatusText.Text = "Error: " + ex.Message;
            MessageBox.Show("Error descargando:\n" + ex.Message, "Awakening Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // =========================================================
    // manifest + update/repair incremental + wrappers
    // =========================================================

    private async Task<LManifest?> TryGetManifest()
    {
        // Returns null rather than throwing in every failure case: blank URL, non-success status,
        // bad or missing signature, parse error, or an empty file list. Callers treat null as no
        // usable manifest.
        if (string.IsNullOrWhiteSpace(manifestUrl)) return null;
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
            http.Timeout = TimeSpan.FromSeconds(30);
            Log("GET " + manifestUrl);
            using var resp = await http.GetAsync(manifestUrl);
            if (!resp.IsSuccessStatusCode)
            {
                Log("manifest status " + (int)resp.StatusCode);
                return null;
            }

            // The raw bytes are read so the signature is checked over exactly what was received,
            // before any decoding.
            var raw = await resp.Content.ReadAsByteArrayAsync();
            if (UpdateSecurity.Enabled)
            {
                var sig = await UpdateSecurity.FetchSig(http, manifestUrl);
                if (!UpdateSecurity.Verify(raw, sig!))
                {
                    Log("manifest: FIRMA INVALIDA/ausente -> update rechazado");
                    return null;
                }
            }
            var json = System.Text.Encoding.UTF8.GetString(raw);
            var m = JsonSerializer.Deserialize<LManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A manifest without files is rejected, so a caller never syncs against an empty list,
            // which would make the cleanup in SyncFromManifest delete the whole Build folder.
            if (m is null || m.files is null || m.files.Count == 0) return null;
            Log($"manifest v{m.version} con {m.files.Count} archivos");
            return m;
        }
        catch (Exception ex) { Log("TryGetManifest EX: " + ex.Message); return null; }
    }

    // HttpClient de descarga para el update paralelo (pool amplio de
    // conexiones para que las N descargas usen sockets distintos)
    private static HttpClient CreateDownloadClient()
    {
        // The per-server connection limit matches DOWNLOAD_CONCURRENCY, so each of the parallel
        // downloads can hold its own socket.
        var handler = new SocketsHttpHandler { MaxConnectionsPerServer = DOWNLOAD_CONCURRENCY };
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
        return c;
    }

    // Descarga in-place de un archivo del update (manifest). Se baja a
    // <path>.tmp, se verifica su sha256 y recien ahi se mueve sobre el original,
    // asi la copia en uso nunca queda corrupta a la mitad.
    private async Task DownloadOneAsync(LFile f, CancellationToken ct)
    {
        // Each manifest path segment is escaped, e.g. "Data/My File.pak" becomes
        // "Data/My%20File.pak" appended to filesBaseUrl; the base therefore has to end with '/'.
        var url = filesBaseUrl + UrlEncodePath(f.path);
        var local = Path.Combine(buildDir, f.path.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        var tmp = local + ".tmp";

        using (var resp = await _dlHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            using var net = await resp.Content.ReadAsStreamAsync(ct);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[80 * 1024];
                int read;
                while ((read = await net.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    await fs.WriteAsync(buf, 0, read, ct);
                    // Bytes are counted per chunk, so the total includes bytes of a file that
                    // later fails its hash.
                    Interlocked.Add(ref _dlDoneBytes, read);
                }
            }
        }

        // The comparison ignores case because Convert.ToHexString yields uppercase hex while the
        // manifest may hold lowercase.
        var hash = Sha256(tmp);
        if (!hash.Equals(f.sha, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmp); } catch { }
            Log($"SEC SC-01: hash mismatch en {f.path} (esperado {f.sha}, calculado {hash}). Update abortado.");
            // The throw propagates out of Parallel.ForEachAsync in SyncFromManifest, which marks
            // the launcher failed.
            throw new InvalidOperationException("Integridad fallida: " + f.path);
        }
        // File.Move without overwrite throws if the target exists, so the old copy is deleted
        // first; the existing file is replaced only after the new one passed its hash.
        if (File.Exists(local)) File.Delete(local);
        File.Move(tmp, local);
    }

    private async Task SyncFromManifest(LManifest manifest)
    {
        // The absence of buildDir before it is created picks the first-download label over the
        // update label.
        bool isFirst = !Directory.Exists(buildDir);
        Status = isFirst ? LauncherStatus.downloadingGame : LauncherStatus.downloadingUpdate;
        Directory.CreateDirectory(buildDir);

        var toGet = new ConcurrentBag<LFile>();
        var scanned = 0;
        int totalFiles = manifest.files.Count;
        // Progress<T> captures the UI context when it is created here, so its callback may touch
        // StatusText even though reports come from worker threads.
        var scanProgress = new Progress<int>(n =>
        {
            StatusText.Text = Loc("checking_status");
        });
        // Hashes every manifest entry on the thread pool, bounded by SCAN_PARALLELISM; a file is
        // queued when it is missing or its hash differs. ConcurrentBag is used because workers add
        // to it at the same time.
        await Task.Run(() => Parallel.ForEach(manifest.files,
            new ParallelOptions { MaxDegreeOfParallelism = SCAN_PARALLELISM },
            f =>
            {
                var local = Path.Combine(buildDir, f.path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(local) || !Sha256(local).Equals(f.sha, StringComparison.OrdinalIgnoreCase))
                    toGet.Add(f);
                var n = Interlocked.Increment(ref scanned);
                // Reports every 32nd file plus the last one; with 100 files, reports happen at 32,
                // 64, 96 and 100.
                if ((n & 31) == 0 || n == totalFiles)
                    ((IProgress<int>)scanProgress).Report(n);
            }));

        var toDownload = toGet.ToList();
        // With nothing to download, the version, local manifest, wrapper and ready status are
        // still refreshed, then the method returns before the parallel download and stale-file
        // cleanup.
        if (toDownload.Count == 0)
        {
            Log("Sin cambios (manifest).");
            File.WriteAllText(versionFile, manifest.version);
            _gameVersionStr = manifest.version;
            RefreshVersionLabels();
            // manifest local actualizado aun sin cambios
            SaveLocalManifest(manifest);
            await ApplyWrapperSelection();
            Status = LauncherStatus.ready;
            await RunOpenIntegrityCheckAsync();
            return;
        }

        long totalBytes = 0;
        // The size comes from the manifest and is used only for the log; KB uses integer division,
        // so 1536 bytes logs as 1.
        foreach (var f in toDownload) totalBytes += f.size;
        Log($"Incremental: {toDownload.Count} archivos, {totalBytes / 1024} KB");

        // ===== Update paralelo: n descargas a la vez =====
        Interlocked.Exchange(ref _dlDoneBytes, 0);
        try
        {
            // Up to DOWNLOAD_CONCURRENCY files download at once. An exception from any download
            // ends the loop; files already moved into place stay, but the version file is not
            // written, so the next run rescans.
            await Parallel.ForEachAsync(toDownload,
                new ParallelOptions { MaxDegreeOfParallelism = DOWNLOAD_CONCURRENCY },
                async (f, ct) => await DownloadOneAsync(f, ct));
        }
        catch
        {
            // Si no se pudo completar la sync, queda el estado "failed" para
            // que el player reintente.
            Status = LauncherStatus.failed;
            throw;
        }

        // Archivos que sobran del build y no estan en el manifest se limpian.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.files)
            keep.Add(Path.GetFullPath(Path.Combine(buildDir, f.path.Replace('/', Path.DirectorySeparatorChar))));

        foreach (var f in Directory.EnumerateFiles(buildDir, "*", SearchOption.AllDirectories))
        {
            if (keep.Contains(Path.GetFullPath(f))) continue;
            try { File.Delete(f); } catch { }
        }

        // The version is recorded only after every download and the cleanup have finished.
        File.WriteAllText(versionFile, manifest.version);
        _gameVersionStr = manifest.version;
        RefreshVersionLabels();
        SaveLocalManifest(manifest);
        await ApplyWrapperSelection();
        Status = LauncherStatus.ready;

        // sync limpio: verificacion base por archivo
        await RunOpenIntegrityCheckAsync();

        Log("Incremental listo.");
    }

    /// <summary>
    /// Returns 64 uppercase hex characters. FileShare.Read lets the parallel scans open the same
    /// file alongside other readers.
    /// </summary>
    private static string Sha256(string file)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }

    private void SaveLocalManifest(LManifest m)
    {
        // A failed write is only logged, leaving the previous local manifest as the baseline.
        try { File.WriteAllText(localManifestPath, JsonSerializer.Serialize(m)); }
        catch (Exception ex) { Log("SaveLocalManifest EX: " + ex.Message); }
    }

    /// <summary>
    /// Verifica cada archivo del manifest local contra su sha. Devuelve true si
    /// esta integro (o si no hay manifest base o falla el chequeo).
    /// </summary>
    private async Task<bool> VerifyGameIntegrityAsync()
    {
        try
        {
            if (!File.Exists(localManifestPath)) return true; // sin manifest base no hay que verificar
            var localManifest = JsonSerializer.Deserialize<LManifest>(
                File.ReadAllText(localManifestPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (localManifest is null || localManifest.files is null || localManifest.files.Count == 0)
                return true;

            // Counts mismatches across threads with Interlocked. Only files listed in the manifest
            // are checked; extra files in Build do not affect the result.
            int changed = await Task.Run(() =>
            {
                int nc = 0;
                Parallel.ForEach(localManifest.files,
                    new ParallelOptions { MaxDegreeOfParallelism = SCAN_PARALLELISM },
                    f =>
                    {
                        var local = Path.Combine(buildDir, f.path.Replace('/', Path.DirectorySeparatorChar));
                        if (!File.Exists(local) || !Sha256(local).Equals(f.sha, StringComparison.OrdinalIgnoreCase))
                            Interlocked.Increment(ref nc);
                    });
                return nc;
            });
            if (changed > 0)
            {
                Log($"[SEC] integridad: {changed} archivo(s) alterado(s)/faltante(s)");
                return false;
            }
            Log("[SEC] integridad OK");
            return true;
        }
        catch (Exception ex)
        {
            Log("VerifyGameIntegrity EX: " + ex.Message);
            return true; // no bloquear por error de chequeo
        }
    }

    // Check de integridad al abrir el launcher: corre UNA vez (guard con
    // _openVerifyDone). Si algun archivo no matchea el manifest -> reparacion
    // automatica (full sync).
    private async Task RunOpenIntegrityCheckAsync()
    {
        // The flag is set before the first await, so a second call made while the check is still
        // running returns immediately.
        if (_openVerifyDone) return;
        _openVerifyDone = true;

        if (!await VerifyGameIntegrityAsync())
        {
            // archivos tocados: repair forzado = reusa el update in-place paralelo
            Log("[SEC] checkeo al abrir fallo -> reparacion automatica");
            // preferZip is cleared so the repair goes through the manifest and re-fetches only the
            // mismatched files; CheckForUpdates is called as a statement here and is not awaited.
            preferZip = false;
            CheckForUpdates();
        }
    }

    // ===== Helpers =====
    private static string UrlEncodePath(string path)
    {
        // encodea cada segmento (espacios -> %20) y conserva los "/"
        var segs = path.Split('/');
        // Example: "Game Data/a b.txt" becomes "Game%20Data/a%20b.txt", with the '/' separators
        // kept.
        for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);
        return string.Join("/", segs);
    }

    private async void Window_ContentRendered(object sender, EventArgs e)
    {
        Log("Window_ContentRendered");
        // Restores and focuses the window before the startup sequence begins.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();

        Log("=== SECUENCIA CARGA INTELIGENTE [1/5] ===");
        StartBackgroundVideo();
        // Yields to the dispatcher for 50 ms between starting the video and starting the music.
        await Task.Delay(50);
        StartMusic();

        // An existing install is hashed against the local manifest before going online. A pass
        // marks the once-per-session check as done, so a later sync skips a second full hash; a
        // fail leaves the flag clear, so the check runs again after the online flow.
        if (File.Exists(gameExe))
        {
            var okLocal = await VerifyGameIntegrityAsync();
            if (okLocal) _openVerifyDone = true;
        }

        await RunOnlineStartupFlow();

        Log("=== SECUENCIA DE CARGA COMPLETADA ===");
    }
}

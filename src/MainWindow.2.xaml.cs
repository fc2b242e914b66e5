/*
 * Runs the launcher's online startup and its home screen. At startup it probes the update host,
 * uploads pending crash reports and checks for a launcher self-update. It then installs missing
 * VC++ and DirectX prerequisites and finally calls CheckForUpdates. The self-update path downloads
 * a ".new" executable, verifies its signature when enabled, swaps it in by renaming, relaunches it
 * and shuts down. The media part uses two stacked MediaElements for a hero video carousel, and
 * _bgFront decides which one is in front. Background download threads and the UI thread share
 * _heroCache under _heroLock. There are also looping background music, a two-layer screenshot
 * carousel, gallery video cards and a lightbox.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AwakeningLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Streams launcherExeUrl to "&lt;exe&gt;.new" next to the running executable, checks its
        /// signature, then swaps files and relaunches. Every failure after the download leaves
        /// Status as failed and keeps the current executable runnable.
        /// </summary>
        private async Task DownloadAndApplyLauncherUpdate(HttpClient http)
        {
            // Actualizacion transparente: el launcher siempre abre directo (estilo
            // Steam). Se muestra solo un indicador sutil de progreso.
            Status = LauncherStatus.downloadingUpdate;
            StatusText.Text = Loc("lu_downloading");
            DownloadProgress.Visibility = Visibility.Visible;
            // Environment.ProcessPath can be null, so the main module's file name is the fallback.
            string exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;
            string dir = Path.GetDirectoryName(exePath)!;
            // Keeping the download in the same folder lets the later File.Move calls be plain
            // renames within one directory.
            string newExe = exePath + ".new";
            using (var req = new HttpRequestMessage(HttpMethod.Get, launcherExeUrl))
            {
                // Together with RequestVersionExact, the request must use HTTP/1.1 and fails
                // instead of negotiating a different protocol version.
                req.Version = System.Net.HttpVersion.Version11;
                req.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                long? total = resp.Content.Headers.ContentLength;
                using var net = await resp.Content.ReadAsStreamAsync();
                // FileMode.Create truncates a ".new" left behind by an earlier failed attempt.
                using var fs = new FileStream(newExe, FileMode.Create, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                int b;
                // Copies in 80 KB chunks until ReadAsync returns 0 at the end of the stream.
                while ((b = await net.ReadAsync(buf, 0, buf.Length)) > 0)
                    await fs.WriteAsync(buf, 0, b);
                // sin progreso en UI
            }
            Log("nuevo launcher descargado: " + newExe);

            // Verificar firma ANTES de aplicar (seguridad del self-update).
            if (UpdateSecurity.Enabled)
            {
                // The signature is fetched for the same URL and checked against the bytes already
                // written to disk, so verification covers exactly what will be moved into place.
                string sigB64 = await UpdateSecurity.FetchSig(http, launcherExeUrl);
                if (!UpdateSecurity.VerifyFile(newExe, sigB64))
                {
                    // The unverified file is deleted so it can never be picked up by the rename
                    // step.
                    try { File.Delete(newExe); } catch { }
                    Log("launcher.exe: FIRMA INVALIDA -> auto-update abortado");
                    MessageBox.Show(this,
                        "La firma del nuevo launcher no es válida.\n" +
                        "La actualización se canceló por seguridad.",
                        "Error de actualización", MessageBoxButton.OK, MessageBoxImage.Stop);
                    // Returns before any rename, so the running executable and its name are
                    // untouched.
                    Status = LauncherStatus.failed;
                    return;
                }
            }

            // Swap in-place (sin instalador intermedio, sin parpadeo):
            //  1) borrar un .old previo si existe
            //  2) desplazar el .exe actual al costado (la pieza del medio, libera el nombre)
            //  3) poner el .new en su lugar
            //  4) relanzar la versión nueva
            string oldExe = exePath + ".old";
            try
            {
                // File.Move throws when the destination exists, so a ".old" from a previous update
                // must go first; failure to delete it is ignored and then surfaces in the next
                // Move.
                try { if (File.Exists(oldExe)) File.Delete(oldExe); } catch { }
                // The running executable is renamed rather than overwritten, which frees its name
                // for the new file.
                File.Move(exePath, oldExe);          // pasa a ser el intermedio .old
                File.Move(newExe, exePath);          // el .new toma el nombre definitivo
                // UseShellExecute starts the new executable as a separate process, and
                // "--autoplay" is forwarded only when this instance was started with auto-play.
                var startInfo = new ProcessStartInfo(exePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = dir,
                    Arguments = _autoPlay ? "--autoplay" : ""
                };
                // The ".old" file is left on disk here and removed by step 1 of the next update.
                Process.Start(startInfo);
                Log("launcher actualizado (rename in-place), relanzando");
                // Cerrar sin borrar el .old (puede seguir bloqueado un instante).
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Failures can come from either Move or from Process.Start, and each case is
                // handled differently below.
                Log("self-update rename fallo: " + ex.Message);
                // rollback: si ya desplazamos el original y el .new, restaurar
                try
                {
                    // Restores only when the first Move succeeded and the second did not, because
                    // then the executable name is empty and ".old" holds the original; if both
                    // moves succeeded and only the relaunch failed, the new version stays in
                    // place.
                    if (!File.Exists(exePath) && File.Exists(oldExe))
                        File.Move(oldExe, exePath);
                }
                catch { }
                // Covers a failure in the first Move, where ".new" still exists and is discarded
                // so the next run downloads again.
                try { if (File.Exists(newExe)) File.Delete(newExe); } catch { }
                Status = LauncherStatus.failed;
                StatusText.Text = "Error: " + ex.Message;
                MessageBox.Show(this,
                    "No se pudo aplicar la actualizacion del launcher.\n" +
                    "Se reintentara la proxima vez que lo abras.",
                    "Awakening Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Fixes the startup order: connectivity, then crash upload, then self-update, then
        /// install/update flow; a true result from CheckLauncherSelfUpdate ends the flow here.
        /// </summary>
        private async Task RunOnlineStartupFlow()
        {
            // Sin internet: bloquear (no hay forma de actualizar/validar).
            if (!await HasInternetAsync())
            {
                // Without a reachable update host the flow stops with Status failed, so neither
                // prerequisites nor game updates run.
                Status = LauncherStatus.failed;
                StatusText.Text = Loc("no_internet");
                Log("Sin conexion a internet: Play bloqueado");
                return;
            }
            // Reportes de crash locales -> ingestarlos al server (admin los ve).
            try { await UploadPendingCrashReports(); }
            catch (Exception ex) { Log("startup crash upload EX: " + ex.Message); }
            if (await CheckLauncherSelfUpdate()) return;
            await RunInstallFlow();
        }

        /// <summary>
        /// Reports connectivity by requesting versionUrl itself with a 6 second timeout and reading
        /// only headers. A non-2xx response, a timeout or any exception all count as offline.
        /// </summary>
        private async Task<bool> HasInternetAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
                // Probe real contra el host del updater (DNS + HTTPS).
                using var resp = await http.GetAsync(versionUrl, HttpCompletionOption.ResponseHeadersRead);
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log("HasInternet EX: " + ex.Message);
                return false;
            }
        }

        private async Task RunInstallFlow()
        {
            try
            {
                // Diagnostico de estado para el log (sin afectar comportamiento).
                bool dxMissing = !IsDirectX9Present();
                bool vcMissing = !IsVCRuntimePresent();
                bool gameMissing = !File.Exists(gameExe);
                bool updatePending = false;
                if (!gameMissing)
                {
                    // The update probe runs only when the game executable exists, and its result
                    // is only logged.
                    try { updatePending = await IsGameUpdateAvailable(); }
                    catch (Exception ex) { Log("IsUpdatePending EX: " + ex.Message); }
                }
                Log($"InstallFlow: dxMissing={dxMissing} vcMissing={vcMissing} gameMissing={gameMissing} updatePending={updatePending}");

                // Instalacion prerequisitos silenciosa. Estos bootstrappers piden
                // elevacion (UAC) automaticamente, aceptada una sola vez.
                if (vcMissing) await InstallVCRedistAsync();
                if (dxMissing) await InstallDirectX9Async();

                // CheckForUpdates is reached on both the normal and the exception path, so a
                // prerequisite problem never skips the game update check.
                CheckForUpdates();
            }
            catch (Exception ex)
            {
                Log("RunInstallFlow EX: " + ex.Message);
                // Aun con fallo de prerrequisitos, revisar updates de igual modo.
                CheckForUpdates();
            }
        }

        /// <summary>
        /// Treats DirectX 9 as present when d3dx9_43.dll exists in SysWOW64 or in the system
        /// folder. The second check covers systems without SysWOW64, and any exception reports it
        /// missing, which triggers an install.
        /// </summary>
        private static bool IsDirectX9Present()
        {
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // En Windows 64-bit System32 es 64-bit y SysWOW64 es 32-bit.
                // El juego es 32-bit: su d3dx9_43.dll (DX June 2010) vive en SysWOW64.
                string syswow = Path.Combine(windows, "SysWOW64");
                return File.Exists(Path.Combine(syswow, "d3dx9_43.dll"))
                    || File.Exists(Path.Combine(sys32, "d3dx9_43.dll"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Same two-folder check as above, for vcruntime140.dll.
        /// </summary>
        private static bool IsVCRuntimePresent()
        {
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // El juego 32-bit necesita el VC++ x86, que va a SysWOW64 (ver arriba).
                string syswow = Path.Combine(windows, "SysWOW64");
                return File.Exists(Path.Combine(syswow, "vcruntime140.dll"))
                    || File.Exists(Path.Combine(sys32, "vcruntime140.dll"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Downloads the x86 VC++ redistributable fully into memory, writes it under installRoot,
        /// runs it and deletes it. Errors are only logged, and the progress bar stays visible but
        /// leaves indeterminate mode.
        /// </summary>
        private async Task InstallVCRedistAsync()
        {
            try
            {
                Status = LauncherStatus.installing;
                StatusText.Text = "Instalando Visual C++ Runtime...";
                DownloadProgress.Visibility = Visibility.Visible;
                DownloadProgress.IsIndeterminate = true;
                Directory.CreateDirectory(installRoot);
                string tmp = Path.Combine(installRoot, "vc_redist.x86.exe");
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
                    // The five-minute client timeout bounds the whole download, since
                    // GetByteArrayAsync buffers the entire body.
                    var bytes = await http.GetByteArrayAsync(VCREDIST_X86_URL);
                    await File.WriteAllBytesAsync(tmp, bytes);
                }
                Log("vc_redist.x86 descargado, ejecutando /install /passive /norestart");
                var psi = new ProcessStartInfo(tmp) { UseShellExecute = true, Arguments = "/install /passive /norestart" };
                var proc = Process.Start(psi);
                // WaitForExit blocks, so it runs on a pool thread to keep the dispatcher
                // responsive; Process.Start can return null, in which case there is nothing to
                // wait for.
                if (proc != null) await Task.Run(() => proc.WaitForExit());
                Log("vc_redist.x86 termino");
                // Deletion may fail while the installer file is still locked; it is ignored.
                try { File.Delete(tmp); } catch { }
            }
            catch (Exception ex) { Log("InstallVCRedist EX: " + ex.Message); }
            finally { DownloadProgress.IsIndeterminate = false; }
        }

        /// <summary>
        /// Same download-run-delete sequence as the VC++ installer, for the DirectX web setup.
        /// </summary>
        private async Task InstallDirectX9Async()
        {
            try
            {
                Status = LauncherStatus.installing;
                StatusText.Text = "Instalando DirectX...";
                DownloadProgress.Visibility = Visibility.Visible;
                DownloadProgress.IsIndeterminate = true;
                Directory.CreateDirectory(installRoot);
                string tmp = Path.Combine(installRoot, "dxwebsetup.exe");
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
                    var bytes = await http.GetByteArrayAsync(DXWEBSETUP_URL);
                    await File.WriteAllBytesAsync(tmp, bytes);
                }
                Log("dxwebsetup descargado, ejecutando interactivo (transparente)");
                // Sin /Q ni args: la UI de Microsoft aparece y el usuario instala de verdad.
                var psi = new ProcessStartInfo(tmp) { UseShellExecute = true };
                // With UseShellExecute the installer starts with no arguments, and the await holds
                // the startup flow until the user closes it.
                var proc = Process.Start(psi);
                if (proc != null) await Task.Run(() => proc.WaitForExit());
                Log("dxwebsetup termino");
                try { File.Delete(tmp); } catch { }
            }
            catch (Exception ex) { Log("InstallDirectX9 EX: " + ex.Message); }
            finally { DownloadProgress.IsIndeterminate = false; }
        }

        // Sube al server los reportes de crash que quedaron pendientes en
        // ReportesCrash/ (p.ej. si el server estaba caído en el cierre). Por cada
        // crash-*.md exitoso lo mueve a ReportesCrash/sent/. Best-effort, no bloquea.
        private async Task<int> UploadPendingCrashReports()
        {
            // Counts successful uploads; the count is the return value, and early returns give 0.
            int sent = 0;
            try
            {
                string crashDir = Path.Combine(buildDir, "ReportesCrash");
                if (!Directory.Exists(crashDir)) return 0;
                // Directory.GetFiles with a pattern searches only the top folder, so reports
                // already moved into "sent" are never uploaded again.
                string[] files = Directory.GetFiles(crashDir, "crash-*.md");
                if (files.Length == 0) return 0;
                string sentDir = Path.Combine(crashDir, "sent");
                Directory.CreateDirectory(sentDir);
                // One client with a 20 second timeout is shared by all uploads in this pass.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
                foreach (string f in files)
                {
                    try
                    {
                        string md = File.ReadAllText(f);
                        // The whole markdown is the body, and the metadata is copied into custom
                        // content headers for the server.
                        var req = new StringContent(md, Encoding.UTF8, "text/markdown");
                        // Each header value passes through HeaderSafe, because header values
                        // containing CR or LF make Headers.Add throw.
                        req.Headers.Add("X-Account", HeaderSafe(ExtractField(md, "Account:")));
                        req.Headers.Add("X-Char", HeaderSafe(ExtractField(md, "Char:")));
                        req.Headers.Add("X-ClientVer", HeaderSafe(ExtractField(md, "**ClientVer**:")));
                        req.Headers.Add("X-Integrity", HeaderSafe(ExtractField(md, "**Integrity**:")));
                        req.Headers.Add("X-File", HeaderSafe(Path.GetFileName(f)));
                        var resp = await http.PostAsync(CRASH_URL, req);
                        if (resp.IsSuccessStatusCode)
                        {
                            sent++;
                            string dest = Path.Combine(sentDir, Path.GetFileName(f));
                            // File.Move fails if the destination exists, so an older copy in
                            // "sent" is replaced; if the move still fails, the report stays in
                            // place and is sent again next start.
                            try { if (File.Exists(dest)) File.Delete(dest); File.Move(f, dest); } catch { }
                            Log("crash report enviado: " + Path.GetFileName(f));
                        }
                        else
                        {
                            // A rejected report stays in the crash folder and is retried on the
                            // next startup.
                            Log("crash report rechazado (" + ((int)resp.StatusCode) + "): " + Path.GetFileName(f));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The per-file catch keeps one unreadable or failed report from stopping
                        // the rest.
                        Log("crash report EX (" + Path.GetFileName(f) + "): " + ex.Message);
                    }
                }
            }
            catch (Exception ex) { Log("UploadPendingCrashReports EX: " + ex.Message); }
            return sent;
        }

        // Extrae el valor de un campo tipo linea "Account: xxx" del markdown (util para headers).
        private static string ExtractField(string md, string key)
        {
            // Scans line by line, removes every "- " anywhere in the line, trims it, then finds
            // key anywhere in the line, ignoring case. For "- Account: abc" with key "Account:" it
            // returns "abc". A line with an empty value is skipped so a later line can match. If
            // nothing matches it returns "".
            foreach (var raw in md.Split('\n'))
            {
                string line = raw.Replace("- ", "").Trim();
                int i = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    string v = line.Substring(i + key.Length).Trim();
                    if (v.Length > 0) return v;
                }
            }
            return "";
        }

        // Devuelve un valor seguro para header HTTP: evita romper la peticion si
        // el account/char/dato del crash trae saltos de linea.
        private static string HeaderSafe(string? s)
        {
            // Null or empty becomes "". CR and LF become spaces, backticks are removed, and the
            // result is cut to 120 characters, so a 200-character value keeps its first 120.
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Replace("`", "");
            if (s.Length > 120) s = s.Substring(0, 120);
            return s;
        }

        // ---------------------------------------------------------------
        // HOME MULTIMEDIA v3. El frente esta
        // OPACO y los PNG transparentes muestran el de atras -> NO usar
        // OpacityMask/DestinationOut (translucidos). Dos MediaElement apilados.
        // ---------------------------------------------------------------
        private MediaElement FrontEl { get { return _bgFront ? BgVideo : BgVideoB; } }
        /// <summary>
        /// FrontEl and BackEl both follow _bgFront: when it is true BgVideo is in front and
        /// BgVideoB behind, and flipping it swaps their roles without moving either element.
        /// </summary>
        private MediaElement BackEl { get { return _bgFront ? BgVideoB : BgVideo; } }

        /// <summary>
        /// Builds a fixed list of five clip sources, using the local file hero1..hero5.mp4 in
        /// rootPath when present and otherwise a remote URL. It then plays clip 0 and starts
        /// rotation.
        /// </summary>
        private void StartBackgroundVideo()
        {
            try
            {
                _videoCacheDir = Path.Combine(rootPath, "videocache");
                _heroUrls.Clear();
                // The cache is keyed by zero-based clip index and locked because the prefetch
                // threads write to it.
                lock (_heroLock) { _heroCache.Clear(); }
                bool anyLocal = false;
                for (int i = 1; i <= 5; i++)
                {
                    string local = Path.Combine(rootPath, "hero" + i + ".mp4");
                    if (File.Exists(local))
                    {
                        _heroUrls.Add(local);
                        // Local files are registered in the cache at once, so HeroSourceUri plays
                        // them from disk.
                        lock (_heroLock) { _heroCache[i - 1] = local; }
                        anyLocal = true;
                    }
                    else
                    {
                        _heroUrls.Add("https://updates.example/updates/hero" + i + ".mp4");
                    }
                }
                if (_heroUrls.Count == 0) { Log("sin video de hero, fondo negro"); return; }
                // Remotos -> cachear en paralelo a /videocache sin bloquear.
                if (!anyLocal) PrefetchHeroVideos();
                _heroVidIndex = 0;
                _bgFront = true;
                // While _bgFirst is set, PlayHeroVideo loads straight into the front element and
                // Bg_MediaOpened skips the cross-fade once.
                _bgFirst = true; // primer frame sin cross-fade
                PlayHeroVideo();
                if (_heroUrls.Count > 1)
                {
                    // Advances one clip every 10 seconds; with a single clip there is no timer and
                    // it just loops.
                    _heroVidTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                    _heroVidTimer.Tick += (s, e) => HeroVideoStep(1);
                    _heroVidTimer.Start();
                }
                Log("carrusel video: " + _heroUrls.Count + " clip(s), anyLocal=" + anyLocal);
            }
            catch (Exception ex) { Log("StartBackgroundVideo EX: " + ex.Message); }
        }

        // Descarga en background los clips remotos a cache; cuando esta listo, el elemento
        // que suena ese indice usa el local (sin corte ni re-stream).
        private void PrefetchHeroVideos()
        {
            // Downloads remote clips on pool threads, at most three at a time, so the blocking
            // GetResult calls never run on the UI thread.
            Task.Run(() =>
            {
                try { Directory.CreateDirectory(_videoCacheDir); } catch { }
                System.Threading.Tasks.Parallel.For(0, _heroUrls.Count,
                    new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 3 }, i =>
                {
                    try
                    {
                        // Indices already cached, such as local files, are skipped.
                        lock (_heroLock) { if (_heroCache.ContainsKey(i)) return; }
                        string remote = _heroUrls[i];
                        if (!remote.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                        string local = Path.Combine(_videoCacheDir, "hero" + (i + 1) + ".mp4");
                        // An existing non-empty cached file is reused; a zero-length one counts as
                        // missing and is downloaded again.
                        if (File.Exists(local) && new FileInfo(local).Length > 0)
                        {
                            lock (_heroLock) { _heroCache[i] = local; }
                            return;
                        }
                        // Writing to ".part" and renaming afterwards means the final name only
                        // ever holds a complete download.
                        string tmp = local + ".part";
                        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
                        using (var resp = http.GetAsync(remote, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            resp.EnsureSuccessStatusCode();
                            using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                                stream.CopyTo(fs);
                        }
                        try { if (File.Exists(local)) File.Delete(local); } catch { }
                        File.Move(tmp, local);
                        // Cached only after the move, so a clip is never switched to a file still
                        // being written.
                        lock (_heroLock) { _heroCache[i] = local; }
                        Log("hero cache OK: " + Path.GetFileName(local));
                    }
                    catch (Exception ex) { Log("prefetch hero" + (i + 1) + " EX: " + ex.Message); }
                });
            });
        }

        private Uri HeroSourceUri(int i)
        {
            string src;
            // A finished cached file wins over the remote URL; the lock pairs with the prefetch
            // writers.
            lock (_heroLock) { src = _heroCache.TryGetValue(i, out var local) ? local : _heroUrls[i]; }
            return new Uri(src, UriKind.Absolute);
        }

        // Carga el clip actual en el elemento trasero (o en el delantero si es el primero).
        private void PlayHeroVideo()
        {
            try
            {
                // On the first clip the front element plays at full opacity, and the back one is
                // hidden at opacity 0.
                if (_bgFirst)
                {
                    // Primer frame: directo al elemento delantero, sin cross-fade.
                    var el = FrontEl;
                    el.Visibility = Visibility.Visible;
                    el.Opacity = 1;
                    BackEl.Opacity = 0;
                    el.Stop();
                    el.Source = HeroSourceUri(_heroVidIndex);
                    el.Position = TimeSpan.Zero;
                    el.Play();
                }
                else
                {
                    // Later clips load into the hidden back element; Bg_MediaOpened later fades it
                    // in and swaps the roles.
                    var el = BackEl;
                    el.Visibility = Visibility.Visible;
                    el.Stop();
                    el.Source = HeroSourceUri(_heroVidIndex);
                    el.Position = TimeSpan.Zero;
                    el.Play();
                    // El cross-fade arranca en MediaOpened (solo cuando el video tiene
                    // frames) para que el delantero no se desvanezca hacia un fondo vacio.
                }
            }
            catch (Exception ex) { Log("PlayHeroVideo EX: " + ex.Message); }
        }

        /// <summary>
        /// Shared handler for both elements. The first open only clears _bgFirst, and opens from
        /// the front element are ignored. Otherwise the back element fades 0→1 while the front
        /// fades 1→0 over 450 ms, then _bgFront flips so the new clip becomes the front.
        /// </summary>
        private void Bg_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (_bgFirst) { _bgFirst = false; return; }
            if (!(sender is MediaElement me) || me != BackEl) return;
            var dur = new Duration(TimeSpan.FromMilliseconds(450));
            BackEl.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur));
            // The outgoing element is captured before the flip so the Completed handler stops the
            // right one.
            var outgoing = FrontEl;
            var fade = new DoubleAnimation(1, 0, dur);
            fade.Completed += (s, ev) =>
            {
                // Parar el delantero saliente para liberar el CPU del decodificador.
                try { outgoing.Stop(); } catch { }
            };
            outgoing.BeginAnimation(OpacityProperty, fade);
            _bgFront = !_bgFront;
        }

        // Avanza/retrocede el carrusel y resetea el timer de rotacion.
        private void HeroVideoStep(int delta)
        {
            int count = _heroUrls.Count;
            if (count == 0) return;
            // Wraps in both directions; with count 5 and index 0, delta −1 gives ((−1 % 5) + 5) %
            // 5 = 4.
            _heroVidIndex = (((_heroVidIndex + delta) % count) + count) % count;
            PlayHeroVideo();
            // Restarting the timer gives the clip just shown a full 10 seconds before the next
            // automatic step.
            if (_heroVidTimer != null) { _heroVidTimer.Stop(); _heroVidTimer.Start(); }
        }
        /// <summary>
        /// Each clip loops from its start until the timer rotates to the next one.
        /// </summary>
        private void BgVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement me)
            {
                me.Position = TimeSpan.Zero;
                me.Play();
            }
        }

        /// <summary>
        /// A failed clip is only logged; the next timer tick still moves on.
        /// </summary>
        private void BgVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Log("BgVideo_MediaFailed: " + (e.ErrorException?.Message ?? "?"));
        }

        // -------- Musica de fondo --------
        private void StartMusic()
        {
            try
            {
                // Music needs launchermusic.mp3 in rootPath; without it nothing is created and
                // _music stays null.
                string music = Path.Combine(rootPath, "launchermusic.mp3");
                if (!File.Exists(music)) { Log("launchermusic.mp3 ausente"); return; }
                _music = new MediaPlayer();
                // Loops by rewinding and replaying on MediaEnded.
                _music.MediaEnded += (s, e) => { _music.Position = TimeSpan.Zero; _music.Play(); };
                _music.MediaFailed += (s, e) => Log("music fail: " + (e.ErrorException?.Message ?? "?"));
                _music.Open(new Uri(music, UriKind.Absolute));
                _music.Volume = 0.5;
                // The player is opened even when music is off, so a later toggle only needs Play.
                _musicOn = optMusic;
                if (optMusic) _music.Play();
                RefreshMusicButton();
                Log("musica de fondo iniciada (on=" + optMusic + ")");
            }
            catch (Exception ex) { Log("StartMusic EX: " + ex.Message); }
        }

        private void RefreshMusicButton()
        {
            if (MusicBtn != null) MusicBtn.Content = _musicOn ? "🔊" : "🔇";
        }

        /// <summary>
        /// Toggles music, keeps optMusic in step with _musicOn and persists it through
        /// SaveSettings.
        /// </summary>
        private void MusicBtn_Click(object sender, RoutedEventArgs e)
        {
            _musicOn = !_musicOn;
            optMusic = _musicOn;
            if (_music != null)
            {
                if (_musicOn) _music.Play();
                else _music.Pause();
            }
            else if (_musicOn)
            {
                // When startup found no music file, turning music on retries StartMusic.
                StartMusic();
            }
            RefreshMusicButton();
            SaveSettings();
        }

        private void BuildGallery()
        {
            // Clears before adding so calling it again does not duplicate cards; each card's URL
            // is MEDIA_BASE_URL joined with the gallery entry.
            if (GalleryItems == null) return;
            GalleryItems.Items.Clear();
            for (int i = 0; i < GALLERY_VIDEOS.Length; i++)
                GalleryItems.Items.Add(MakeVideoCard(i, MEDIA_BASE_URL + GALLERY_VIDEOS[i]));
        }

        // ---------------- Galeria de Capturas (dos capas apiladas + click a fullscreen) -------------------
        private void InitCarousel()
        {
            // Loads the screenshots embedded as resources into _carImgs. Images that fail are
            // skipped, so the list can be shorter than CAR_COUNT.
            if (CarImgA == null) return;
            _carImgs.Clear();
            for (int i = 1; i <= CAR_COUNT; i++)
            {
                try
                {
                    // Recurso embebido en el EXE (images/carousel/), sin archivos sueltos en el cliente.
                    string name = "cap" + i.ToString("D2") + ".jpg";
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri("pack://application:,,,/images/carousel/" + name);
                    bi.CacheOption = BitmapCacheOption.OnLoad; // decodifica la imagen completa al inicializar
                    bi.EndInit();
                    _carImgs.Add(bi);
                }
                catch (Exception ex) { Log("carousel img " + i + " fail: " + ex.Message); }
            }
            // With no images loaded there is no first image and no timer.
            if (_carImgs.Count == 0) return;
            _carIndex = 0;
            _carFront = true;
            CarImgA.Source = _carImgs[0];
            CarImgA.Opacity = 1;
            CarImgB.Opacity = 0;
            UpdateCarCounter();
            // Advances one image every 3 seconds.
            _carTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _carTimer.Tick += (s, e) => ShowCar(_carIndex + 1);
            _carTimer.Start();
        }

        private void UpdateCarCounter()
        {
            if (CarCounter != null) CarCounter.Text = (_carIndex + 1) + " / " + _carImgs.Count;
        }

        // Cross-fade entre las dos capas con un leve "blur de movimiento" que se
        // enfoca al terminar (la de arriba arranca difusa y se afina).
        private void ShowCar(int target)
        {
            // Wraps the target into range: with 4 images, target 4 gives 0 and target −1 gives 3.
            // Asking for the current index does nothing, so a single image never animates.
            if (_carImgs.Count == 0) return;
            int c = ((target % _carImgs.Count) + _carImgs.Count) % _carImgs.Count;
            if (c == _carIndex) return;
            _carIndex = c;
            UpdateCarCounter();
            // _carFront true means CarImgA is showing, so the new image goes into CarImgB.
            var inImg = _carFront ? CarImgB : CarImgA;   // entra la imagen mientras sale la actual
            var outImg = _carFront ? CarImgA : CarImgB;
            inImg.Source = _carImgs[c];
            // The incoming layer starts blurred at radius 16 and sharpens to 0 while it fades in
            // over 550 ms.
            var blur = new BlurEffect { Radius = 16 };
            inImg.Effect = blur;
            var dur = new Duration(TimeSpan.FromMilliseconds(550));
            // Easing suave en opacidad Y en el enfoque (sale y entra despacio, sin arranque/parada bruscos).
            var soft = new CubicEase { EasingMode = EasingMode.EaseInOut };
            blur.BeginAnimation(BlurEffect.RadiusProperty, new DoubleAnimation(16, 0, dur) { EasingFunction = soft });
            inImg.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = soft });
            var fade = new DoubleAnimation(1, 0, dur) { EasingFunction = soft };
            // The outgoing layer's effect is removed once it is fully hidden, so it is not
            // rendered with a blur.
            fade.Completed += (s, e) => outImg.Effect = null;
            outImg.BeginAnimation(OpacityProperty, fade);
            // Flipping _carFront makes the layer just faded in the current front for the next
            // step.
            _carFront = !_carFront;
        }

        /// <summary>
        /// Restarting makes the 3-second interval count from the manual click.
        /// </summary>
        private void CarResetTimer()
        {
            if (_carTimer != null) { _carTimer.Stop(); _carTimer.Start(); }
        }

        private void CarPrev_Click(object sender, RoutedEventArgs e)
        {
            ShowCar(_carIndex - 1);
            CarResetTimer();
        }

        private void CarNext_Click(object sender, RoutedEventArgs e)
        {
            ShowCar(_carIndex + 1);
            CarResetTimer();
        }

        private void CarImg_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_carImgs.Count == 0) return;
            // Opens whichever screenshot is current in the lightbox.
            OpenCarImage(_carImgs[_carIndex]);
        }

        private void Changelog_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The changelog image reuses the same lightbox as the screenshots.
            OpenCarImage(ChangelogImg.Source);
        }

        // ---------------- Lightbox: una imagen, o un video de la galeria -------------------
        private void OpenCarImage(ImageSource? src)
        {
            // Any video left in the lightbox is stopped and its Source cleared before the image is
            // shown.
            LbVideo.Stop();
            LbVideo.Source = null;
            LbVideo.Visibility = Visibility.Collapsed;
            LbPlayPauseBtn.Visibility = Visibility.Collapsed;
            LbStatus.Visibility = Visibility.Collapsed;
            LbImage.Source = src;
            LbImage.Visibility = Visibility.Visible;
            Lightbox.Visibility = Visibility.Visible;
        }

        private Button MakeVideoCard(int i, string url)
        {
            // The click handler captures this card's URL, so each card always opens its own video.
            var card = new Button { Content = Loc("video") + " " + (i + 1) };
            card.Click += (s, e) =>
            {
                LbImage.Visibility = Visibility.Collapsed;
                LbStatus.Text = Loc("loading");
                LbStatus.Visibility = Visibility.Visible;
                LbPlayPauseBtn.Visibility = Visibility.Visible;
                LbVideo.Visibility = Visibility.Visible;
                // The remote URL streams straight into the lightbox player; the loading text stays
                // until MediaOpened or MediaFailed.
                LbVideo.Source = new Uri(url, UriKind.Absolute);
                LbVideo.Play();
                // The button is set to the playing state right away, before the media has opened.
                SetLbPlaying(true);
                Lightbox.Visibility = Visibility.Visible;
            };
            return card;
        }

        /// <summary>
        /// _lbPlaying drives both the button label and what the next play/pause click does.
        /// </summary>
        private void SetLbPlaying(bool playing)
        {
            _lbPlaying = playing;
            LbPlayPauseBtn.Content = (_lbPlaying ? "⏸ " : "▶ ") + (_lbPlaying ? Loc("pause") : Loc("resume"));
        }

        private void LbVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            LbStatus.Visibility = Visibility.Collapsed;
        }

        private void LbVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Log("LbVideo_MediaFailed: " + (e.ErrorException?.Message ?? "?"));
            LbStatus.Text = Loc("video_error");
            LbStatus.Visibility = Visibility.Visible;
        }

        private void LbPlayPauseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Pauses or resumes, then flips the stored state to match.
            if (_lbPlaying) LbVideo.Pause();
            else LbVideo.Play();
            SetLbPlaying(!_lbPlaying);
        }

        private void LbCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closing stops the video and resets the button state; Source is replaced the next
            // time a card or image opens.
            LbVideo.Stop();
            SetLbPlaying(false);
            Lightbox.Visibility = Visibility.Collapsed;
        }

    }
}

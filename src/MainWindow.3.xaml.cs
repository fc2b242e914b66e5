/*
 * Keeps the launcher's preferences, the graphics wrapper files in the game folder, the localized
 * interface text, the header links with the economy panel, and the maintenance buttons in step
 * with each other. LoadSettings fills the opt* fields from settings.ini. Each option button
 * changes those fields and calls SaveAndApplyOptions. That call rewrites settings.ini and
 * options.cfg, relabels the buttons, and then has ApplyWrapperSelection clean or extract the
 * wrapper archive and write its config. Loc resolves every visible string through the STRINGS
 * tables, and the economy panel loads JSON from ECONOMY_URL while a DispatcherTimer drives its
 * countdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace AwakeningLauncher;

public partial class MainWindow : Window
{
    // ---- Options: persistencia de preferencias (settings.ini) ----
    private void LoadSettings()
    {
        // Any exception is logged, and keys parsed before the failure stay applied.
        try
        {
            // With no file, the fields keep their initial values; SaveSettings creates the file on
            // the next save.
            if (!File.Exists(settingsPath)) return;
            foreach (var raw in File.ReadAllLines(settingsPath))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped, which also skips the header
                // comment that SaveSettings writes.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A line with no '=' or with an empty key is ignored. Splitting at the first '='
                // keeps any later '=' inside the value.
                int eq = line.IndexOf('='); if (eq <= 0) continue;
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                // Keys match case-insensitively, unknown keys are ignored, and a repeated key
                // means the last one wins. Flags are true only for exactly "1", so "true" reads as
                // false. Music is the exception: anything but "0" turns it on. An unrecognized
                // wrapper value becomes "dx11".
                if (k.Equals("windowed", StringComparison.OrdinalIgnoreCase)) optWindowed = v == "1";
                else if (k.Equals("stretch", StringComparison.OrdinalIgnoreCase)) optStretch = v == "1";
                else if (k.Equals("wrapper", StringComparison.OrdinalIgnoreCase))
                { var v2 = v.ToLowerInvariant(); optWrapper = v2 == "opengl" || v2 == "none" || v2 == "dx11" ? v2 : "dx11"; }
                else if (k.Equals("vsync", StringComparison.OrdinalIgnoreCase)) optVSync = v == "1";
                else if (k.Equals("music", StringComparison.OrdinalIgnoreCase)) optMusic = v != "0";   // default Sí
                else if (k.Equals("language", StringComparison.OrdinalIgnoreCase))
                {
                    // Lowercasing lets "ES" match the "es" entry.
                    optLang = v.ToLowerInvariant();
                    if (optLang == "kr") optLang = "ko";   // codigo ISO correcto
                    // After "kr" is mapped to "ko", any code without a row in LANGS falls back to
                    // "es", so later lookups by optLang always find a row.
                    if (Array.FindIndex(LANGS, l => l.Item1 == optLang) < 0) optLang = "es";
                }
            }
        }
        catch (Exception ex) { Log("LoadSettings EX: " + ex.Message); }
    }
    /// <summary>
    /// Writes every key that LoadSettings reads, in the same format, with flags as 1/0. The whole
    /// file is replaced each time.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            File.WriteAllText(settingsPath,
                "# Preferencias del launcher\r\n" +
                $"windowed={(optWindowed ? 1 : 0)}\r\n" +
                $"stretch={(optStretch ? 1 : 0)}\r\n" +
                $"wrapper={optWrapper}\r\n" +
                $"vsync={(optVSync ? 1 : 0)}\r\n" +
                $"music={(optMusic ? 1 : 0)}\r\n" +
                $"language={optLang}\r\n");
            // options.cfg is regenerated on every save so the game sees the current choices.
            WriteGameOptions();
        }
        catch (Exception ex) { Log("SaveSettings EX: " + ex.Message); }
    }

    // Escribe options.cfg en la carpeta del juego
    private void WriteGameOptions()
    {
        try
        {
            // Nothing is written until the game folder exists.
            if (!Directory.Exists(buildDir)) return;
            // With dx11 or opengl selected, options.cfg always gets windowed=0, and only "none"
            // passes optWindowed through. For example, opengl plus windowed writes windowed=0
            // here, and the window mode then comes from ddraw.ini.
            bool ddrawForced = optWrapper == "dx11" || optWrapper == "opengl";
            int winShown = !ddrawForced && optWindowed ? 1 : 0;
            File.WriteAllText(Path.Combine(buildDir, "options.cfg"),
                $"windowed={winShown}\r\n" +
                $"vsync={(optVSync ? 1 : 0)}\r\n" +
                $"language={optLang}\r\n");
        }
        catch (Exception ex) { Log("WriteGameOptions EX: " + ex.Message); }
    }

    // Borra de la carpeta del juego los archivos y la carpeta Shaders de los wrappers gráficos.
    private void CleanWrapperFiles()
    {
        // Each file is deleted in its own try, so one locked file doesn't stop the rest of the
        // cleanup.
        foreach (var fn in WRAPPER_ARTIFACTS)
            try { var p = Path.Combine(buildDir, fn); if (File.Exists(p)) File.Delete(p); } catch { }
        try { var shaders = Path.Combine(buildDir, "Shaders"); if (Directory.Exists(shaders)) Directory.Delete(shaders, true); } catch { }
    }

    /// <summary>
    /// Brings the game folder to the state of the selected wrapper, and skips extraction when the
    /// marker shows it is already applied.
    /// </summary>
    private async Task ApplyWrapperSelection()
    {
        if (!Directory.Exists(buildDir)) return;
        // Si el marcador coincide con la selección y la presencia de ddraw.dll es la
        // esperada, solo se reescribe la config; si no, se limpia y se vuelve a extraer.
        var marker = Path.Combine(buildDir, "wrapper.applied");
        bool wantOwnWrapper = optWrapper != "none";
        bool ownPresent = File.Exists(Path.Combine(buildDir, "ddraw.dll"));
        // Example: the marker holds "dx11", "dx11" is selected and ddraw.dll is present, so only
        // the config is rewritten. If ddraw.dll was deleted, or the selection changed, the full
        // clean and extract runs.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == optWrapper && ownPresent == wantOwnWrapper)
        {
            WriteWrapperConfig();
            return;
        }
        // "none" yields no archive, so its files are only removed.
        string zipName = optWrapper == "dx11" ? "ddraw_dx11.zip"
                       : optWrapper == "opengl" ? "ddraw_opengl.zip" : null;
        string zipPath = zipName == null ? null : Path.Combine(buildDir, zipName);
        try
        {
            // Deleting and extracting run on a thread-pool thread, and the UI continues after the
            // await.
            await Task.Run(() =>
            {
                CleanWrapperFiles();
                // Extraction overwrites existing files. When the archive is absent, only the
                // cleanup takes place.
                if (zipPath != null && File.Exists(zipPath))
                    ZipFile.ExtractToDirectory(zipPath, buildDir, true);
            });
            // If the marker can't be written, the next call simply repeats the full clean and
            // extract.
            try { File.WriteAllText(marker, optWrapper); } catch { }
            // The config is written after extraction, so it replaces any copy of that file the
            // archive may contain.
            WriteWrapperConfig();
            Log("wrapper aplicado: " + optWrapper);
        }
        catch (Exception ex) { Log("ApplyWrapperSelection EX: " + ex.Message); }
    }

    // Escribe la config que corresponde al wrapper elegido
    private void WriteWrapperConfig()
    {
        if (!Directory.Exists(buildDir)) return;
        try
        {
            // At most one config file is written per wrapper, and "none" gets neither.
            if (optWrapper == "opengl")
                File.WriteAllText(Path.Combine(buildDir, "ddraw.ini"), BuildCncDdrawIni());
            else if (optWrapper == "dx11")
                File.WriteAllText(Path.Combine(buildDir, "RenderOption.xml"),
                    "<DDCompat>true</DDCompat>\r\n" +
                    "<Renderer>true</Renderer>\r\n");
            // native: archivos YA limpiados por ApplyWrapperSelection
            WriteGameOptions();
        }
        catch (Exception ex) { Log("WriteWrapperConfig EX: " + ex.Message); }
    }

    /// <summary>
    /// Maps the launcher flags onto ddraw.ini keys, with maintas being the inverse of stretch.
    /// Example: windowed on, stretch off, vsync off gives fullscreen=false, windowed=true,
    /// maintas=true, vsync=false, plus the border and resizeable lines.
    /// </summary>
    private string BuildCncDdrawIni()
    {
        bool windowed = optWindowed;
        bool keepAspect = !optStretch;
        string ini = "[ddraw]\r\n" +
            "width=0\r\nheight=0\r\n" +
            "fullscreen=" + (windowed ? "false" : "true") + "\r\n" +
            "windowed=" + (windowed ? "true" : "false") + "\r\n" +
            "maintas=" + (keepAspect ? "true" : "false") + "\r\n" +
            "boxing=false\r\n" +
            "nonexclusive=true\r\n" +
            "vsync=" + (optVSync ? "true" : "false") + "\r\n" +
            "renderer=auto\r\n" +
            "handlemouse=true\r\n";
        if (windowed) ini += "border=true\r\nresizeable=true\r\n";
        return ini;
    }

    // Traduce texto — idioma desconocido usa la tabla en español; luego inglés y luego la clave.
    private string Loc(string key)
    {
        // Lookup chain example: with optLang "ko" and a key absent from its table, the English
        // text is returned, and if English lacks it too, the key itself.
        var t = STRINGS.TryGetValue(optLang, out var cur) ? cur : STRINGS["es"];
        if (t.TryGetValue(key, out var v)) return v;
        if (STRINGS["en"].TryGetValue(key, out var en)) return en;
        return key;
    }

    // Textos estáticos (Opciones / Changelog). Los dinámicos (barra de estado) van en Status setter.
    private void RefreshVersionLabels()
    {
        // A null label is skipped rather than set.
        if (VersionText != null) VersionText.Text = Loc("game_version") + " " + _gameVersionStr;
        if (LauncherVerText != null) LauncherVerText.Text = Loc("launcher_version") + " 1.2.11";
    }
    private void ApplyLanguage()
    {
        WebsiteBtn.Content = "★ " + Loc("nav_web");
        FeaturesBtn.Content = "★ " + Loc("nav_features");
        EconomyBtn.Content = "★ " + Loc("nav_economy");
        RefreshVersionLabels();
        NewsHead.Text = Loc("news_head");
        NewsBody.Text = Loc("news_body");
        // Changelog en inglés o español según el idioma de la interfaz
        string chPng = optLang == "es" ? "changelog_es.png" : "changelog_en.png";
        // The pack URI loads the image from application resources, and every language but "es"
        // gets the English changelog.
        ChangelogImg.Source = new BitmapImage(new Uri("pack://application:,,,/images/" + chPng, UriKind.Absolute));
        OptHint.Text = Loc("opt_hint");
        BuildGallery();
        if (LbPlayPauseBtn != null) SetLbPlaying(_lbPlaying);
        if (LbCloseBtn != null) LbCloseBtn.Content = "✕ " + Loc("close");
        ApplyEconomyLanguage();
        // Assigning the property to itself runs its setter again.
        Status = _status;                 // re-emite la barra de estado en el idioma nuevo
    }
    /// <summary>
    /// Only the button that matches optWrapper gets Tag "sel", and the other two are cleared.
    /// </summary>
    private void RefreshOptionButtons()
    {
        OptRenderLbl.Text = Loc("render");
        OptScreenLbl.Text = Loc("screen");
        OptMaintLbl.Text = Loc("maintenance");
        WrapperDx11Btn.Content = Loc("wrapper_dx11"); WrapperDx11Btn.Tag = optWrapper == "dx11" ? "sel" : null;
        WrapperOpenglBtn.Content = Loc("wrapper_opengl"); WrapperOpenglBtn.Tag = optWrapper == "opengl" ? "sel" : null;
        WrapperNativeBtn.Content = Loc("wrapper_native"); WrapperNativeBtn.Tag = optWrapper == "none" ? "sel" : null;
        RepairBtn.Content = "🛠  " + Loc("repair");
        CheckUpdatesBtn.Content = "⟳  " + Loc("check_updates");
        WindowModeBtn.Content = (optWindowed ? "🪟  " : "🖥  ") + Loc("display") + ": " + Loc(optWindowed ? "windowed" : "fullscreen");
        StretchBtn.Content = (optStretch ? "☑  " : "☐  ") + Loc("stretch");
        VSyncBtn.Content = "↻  VSync: " + Loc(optVSync ? "on" : "off");
        LangBtn.Content = LangButtonContent();
    }

    /// <summary>
    /// The shown name comes from the LANGS row whose code equals optLang.
    /// </summary>
    private string LangButtonContent()
        => Loc("language") + ": " + Array.Find(LANGS, l => l.code == optLang).name;

    // ---- Cabecera: enlaces, novedades y economia ----
    private void WebsiteBtn_Click(object sender, RoutedEventArgs e) => OpenLink(WEBSITE_URL);

    private void DiscordBtn_Click(object sender, RoutedEventArgs e) => OpenLink(DISCORD_URL);

    /// <summary>
    /// Opens the changelog image currently assigned, which already follows the language.
    /// </summary>
    private void FeaturesBtn_Click(object sender, RoutedEventArgs e) => OpenCarImage(ChangelogImg.Source);

    private static void OpenLink(string url)
    {
        // UseShellExecute lets the operating system open the URL with its default handler, and
        // failures are logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log("OpenLink EX: " + ex.Message); }
    }

    /// <summary>
    /// The button toggles the panel, and hiding it stops the timer so the countdown isn't updated
    /// while unseen.
    /// </summary>
    private async void EconomyBtn_Click(object sender, RoutedEventArgs e)
    {
        if (EconomyPanel.Visibility == Visibility.Visible)
        {
            EconomyPanel.Visibility = Visibility.Collapsed;
            _ecoTimer?.Stop();
            return;
        }
        EconomyPanel.Visibility = Visibility.Visible;
        // The timer is created once and reused on later openings.
        if (_ecoTimer == null)
        {
            // 50 ms: el countdown muestra milisegundos.
            _ecoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _ecoTimer.Tick += (s, ev) => UpdateEcoCountdown();
        }
        _ecoTimer.Start();
        // The fallback target is set before the request, so the countdown has a value while
        // loading and after a failure. Loading repeats on each opening until it succeeds.
        if (!_economyLoaded)
        {
            _ecoTarget = DateTimeOffset.Parse(ECO_FALLBACK_OPEN);
            await LoadEconomy();
        }
    }

    // Si falla, queda la fecha de respaldo y la proxima apertura reintenta.
    private async Task LoadEconomy()
    {
        try
        {
            // A new client is created per call and disposed when the method ends.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AwakeningLauncher/1.0");
            Log("GET " + ECONOMY_URL);
            var data = await http.GetFromJsonAsync<EconomyData>(ECONOMY_URL);
            // A parse or network failure goes to the catch and leaves _economyLoaded false.
            _ecoTarget = DateTimeOffset.Parse(data!.donationsOpenAt);
            EcoGaugeBar.Maximum = data.gauge.target;
            EcoGaugeBar.Value = data.gauge.current;
            EcoGaugeText.Text = $"{data.gauge.current} / {data.gauge.target} {data.gauge.currency}";
            EcoTiers.ItemsSource = data.donationTiers.ConvertAll(t => new EcoTierRow
            {
                DonationText = t.donation + " USD",
                CoinsBaseText = t.coinsBase.ToString(),
                Bonus = t.bonus,
                CoinsTotalText = t.coinsTotal.ToString(),
                Badge = t.badge
            });
            // The flag is set only after every field has been filled.
            _economyLoaded = true;
        }
        catch (Exception ex) { Log("LoadEconomy EX: " + ex.Message); }
    }

    private void UpdateEcoCountdown()
    {
        // Once the target has passed, all fields show zero.
        var left = _ecoTarget - DateTimeOffset.Now;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Days is unpadded and the rest are zero-padded. Example: 1 day 2 h 3 min 4.005 s shows
        // "1", "02", "03", "04", "005".
        EcoDays.Text = left.Days.ToString();
        EcoHours.Text = left.Hours.ToString("00");
        EcoMins.Text = left.Minutes.ToString("00");
        EcoSecs.Text = left.Seconds.ToString("00");
        EcoMs.Text = left.Milliseconds.ToString("000");
    }

    // ---- Options: botones de render, pantalla y mantenimiento ----
    private async void Wrapper_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the OpenGL or native button selects dx11.
        optWrapper = sender == WrapperOpenglBtn ? "opengl" : sender == WrapperNativeBtn ? "none" : "dx11";
        await SaveAndApplyOptions();
    }

    private async void WindowModeBtn_Click(object sender, RoutedEventArgs e)
    {
        optWindowed = !optWindowed;
        // dx11 fuerza windowed=0 en options.cfg; solo el ddraw.ini de OpenGL lleva la ventana.
        if (optWindowed && optWrapper == "dx11") SwitchToOpenGL();
        await SaveAndApplyOptions();
    }

    private async void StretchBtn_Click(object sender, RoutedEventArgs e)
    {
        optStretch = !optStretch;
        // Estirar es maintas, que solo existe en el ddraw.ini de OpenGL.
        if (optStretch && optWrapper != "opengl") SwitchToOpenGL();
        await SaveAndApplyOptions();
    }

    private async void VSyncBtn_Click(object sender, RoutedEventArgs e)
    {
        optVSync = !optVSync;
        await SaveAndApplyOptions();
    }

    private void SwitchToOpenGL()
    {
        optWrapper = "opengl";
        MessageBox.Show(this, Loc("wrapper_needs_opengl"), "Awakening Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Saving comes first so both files reflect the change, then the labels are updated, then the
    /// wrapper files.
    /// </summary>
    private async Task SaveAndApplyOptions()
    {
        SaveSettings();
        RefreshOptionButtons();
        await ApplyWrapperSelection();
    }

    /// <summary>
    /// The popup and its rows are rebuilt on each click, and _langRows is refilled to map codes to
    /// the new rows.
    /// </summary>
    private void LangBtn_Click(object sender, RoutedEventArgs e)
    {
        var list = new StackPanel { Background = Brushes.Black };
        var popup = new Popup { PlacementTarget = LangBtn, Placement = PlacementMode.Bottom, StaysOpen = false, Child = list };
        _langRows.Clear();
        foreach (var (code, name) in LANGS)
        {
            var row = new Border
            {
                Padding = new Thickness(12, 6, 12, 6),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Child = new TextBlock { Text = name, Foreground = Brushes.White }
            };
            // Choosing a row closes the popup, persists the language, and relocalizes both the
            // main texts and the option buttons.
            row.MouseLeftButtonUp += (s, ev) =>
            {
                popup.IsOpen = false;
                optLang = code;
                SaveSettings();
                ApplyLanguage();
                RefreshOptionButtons();
            };
            _langRows[code] = row;
            list.Children.Add(row);
        }
        // Highlights the row for the current language.
        _langRows[optLang].Background = Brushes.DarkGoldenrod;
        popup.IsOpen = true;
    }

    // Reparar y buscar actualizaciones solo con el estado listo o fallido, como Jugar.
    private bool CanStartMaintenance => Status == LauncherStatus.ready || Status == LauncherStatus.failed;

    /// <summary>
    /// Repair deletes the installed build and then restarts the update flow. If deletion fails, the
    /// error is logged and the update still starts.
    /// </summary>
    private void RepairBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!CanStartMaintenance) return;
        if (MessageBox.Show(this, Loc("repair_confirm"), "Awakening Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Sin Build ni Version.txt, CheckForUpdates lo toma como primera instalacion (zip completo).
            if (Directory.Exists(buildDir)) Directory.Delete(buildDir, true);
            if (File.Exists(versionFile)) File.Delete(versionFile);
        }
        catch (Exception ex) { Log("Repair EX: " + ex.Message); }
        CheckForUpdates();
    }

    private async void CheckUpdatesBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!CanStartMaintenance) return;
        StatusText.Text = Loc("cu_checking");
        if (await CheckLauncherSelfUpdate()) return; // el launcher se reinicia
        try
        {
            // Any exception from the version check is logged and also shown in the status text.
            if (await IsGameUpdateAvailable())
            {
                StatusText.Text = Loc("cu_game_avail");
                CheckForUpdates();
            }
            else StatusText.Text = Loc("cu_uptodate");
        }
        catch (Exception ex)
        {
            Log("CheckUpdates EX: " + ex.Message);
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    // Textos de la pagina de economia: su texto en la vista es la clave en espanol de ECON.
    private void ApplyEconomyLanguage()
    {
        // Collection runs only once because matching relies on the original Spanish text, which
        // later passes overwrite. Tag keeps that key.
        if (!_ecoTextsCollected)
        {
            CollectEcoTexts(EconomyPanel);
            _ecoTextsCollected = true;
        }
        // "es" muestra el original; un idioma sin tabla usa la inglesa.
        var table = optLang == "es" ? null : ECON.TryGetValue(optLang, out var t) ? t : ECON["en"];
        foreach (var tb in _ecoTexts)
        {
            var key = (string)tb.Tag;
            // A key the table lacks shows the Spanish original.
            tb.Text = table != null && table.TryGetValue(key, out var v) ? v : key;
        }
    }

    /// <summary>
    /// Walks the logical tree recursively and records each TextBlock whose current text is a key of
    /// the English table.
    /// </summary>
    private void CollectEcoTexts(object node)
    {
        if (node is TextBlock tb && ECON["en"].ContainsKey(tb.Text))
        {
            tb.Tag = tb.Text;
            _ecoTexts.Add(tb);
        }
        if (node is DependencyObject d)
            foreach (var child in LogicalTreeHelper.GetChildren(d)) CollectEcoTexts(child);
    }
}

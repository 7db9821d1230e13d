/*
 * Checks the server for newer Windows builds and installs them in three ways: a forced dialog when
 * the server marks a newer stable build mandatory, a prompted download-and-install for a newer
 * test build, and background staging of a newer stable build. A staged build is downloaded, its
 * SHA-256 is checked, and the file is kept open as a lock in _ready. It is installed later: by a
 * button via InstallReadyNowAsync, once at startup via TryInstallStagedAtStartAsync, or on exit
 * via OnAppExit. The decision rules live in AutoUpdate. The static flags here keep checks,
 * launches and dialogs from overlapping within one process.
 */
namespace ZenneTro;

using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

public static class Updater
{
    /// <summary>
    /// Single-slot gate that CheckAsync takes with a zero timeout, so a check that arrives while
    /// another is running returns at once instead of queueing.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The delegates below are internal and assignable, so code in the same assembly (ResetForTests
    /// suggests tests) can replace network, process, clock and UI calls.
    /// </summary>
    internal static Func<string?, int, Task<Resp?>> Fetch = FetchAsync;
    internal static Func<Rel, string, Task<bool>> Download = DownloadToAsync;
    internal static Func<ProcessStartInfo, bool> Start = AutoUpdate.StartProcess;
    internal static Func<string> Dir = AutoUpdate.DefaultDir;
    internal static Func<uint> IdleMs = AutoUpdate.IdleMs;
    internal static Func<DateTime> Now = () => DateTime.UtcNow;
    internal static Func<Window, string, string, Task<bool>> AskUser = Ask;
    internal static Action Quit = () => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => System.Windows.Application.Current.Shutdown());
    /// <summary>
    /// How long LaunchAsync waits for Start to return before it reports the launch as still pending
    /// (null).
    /// </summary>
    internal static int LaunchWaitMs = 60000;

    /// <summary>
    /// Test version the user declined; CheckAsync does not offer that same version again in this
    /// process.
    /// </summary>
    static string? _declinedTest;
    /// <summary>
    /// True while InstallAsync runs; CheckAsync skips work then, and the mandatory window may close
    /// without forcing shutdown.
    /// </summary>
    static bool _installing;

    /// <summary>
    /// A staged installer: its version, normalized hash, the open stream that holds the verified
    /// file, and when it became ready.
    /// </summary>
    sealed record ReadyRel(string Version, string Sha256, FileStream Lock, DateTime Since);

    static ReadyRel? _ready;
    /// <summary>
    /// Stable version the user was already asked about, passed to AutoUpdate.ForStable so the
    /// question is not repeated.
    /// </summary>
    static string? _askedStable;
    /// <summary>
    /// _launched means an installer start succeeded; _launchPending means a start is in flight or
    /// succeeded. Both block further launches.
    /// </summary>
    static bool _launched;
    static bool _launchPending;
    /// <summary>
    /// Set by the first TryInstallStagedAtStartAsync call so the startup install runs at most once
    /// per process.
    /// </summary>
    static bool _startChecked;
    static Window? _mandatoryWin;

    public static string? ReadyVersion => _ready?.Version;

    /// <summary>
    /// Raised by SetReady with the ready version, or null when nothing is staged.
    /// </summary>
    public static event Action<string?>? ReadyChanged;

    /// <summary>Семвер приложения из сборочного номера.</summary>
    public static Version CurrentVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }

    /// <summary>
    /// For example "ZenneTro/1.4.2 (update-check)"; the suffix tells the server which step made the
    /// request.
    /// </summary>
    static string Ua(string what) => $"ZenneTro/{CurrentVersion()} ({what})";

    // ── Авто-проверка ──
    public static async Task CheckAsync(MainWindow owner, string? token)
    {
        // When the gate is not taken, the early return skips the finally, so Release is never
        // called without a matching wait.
        if (_installing || !await Gate.WaitAsync(0)) return;
        try
        {
            var r = await Fetch(token, 15);
            if (r is null) return;                                  // оффлайн или 401 — молча
            var cur = CurrentVersion();
            // Compares only major.minor.build, because both sides pass through the same three-part
            // normalization.
            bool stableNew = r.stable is not null && TryParse(r.stable.version, out var sv) && sv > cur;

            // Обязательное обновление с сервера и новая стабильная — модальное окно без выбора.
            if (r.mandatory && stableNew)
            {
                // ShowMandatory blocks in ShowDialog, so this await and the gate stay held until
                // the window closes, and other checks return early meanwhile.
                await owner.Dispatcher.InvokeAsync(() => ShowMandatory(owner, r.stable!));
                return;
            }
            // A newer test build takes priority: whether it is accepted or declined, this check
            // ends without looking at the stable build.
            if (r.test is not null && TryParse(r.test.version, out var tv) && tv > cur && _declinedTest != r.test.version)
            {
                var ok = await AskUser(owner,
                    $"Тестовая версия {r.test.version} (видят только админы и модераторы).\nСейчас: {cur}" + Notes(r.test) + "\n\nУстановить сейчас?",
                    "Тестовая версия");
                if (ok) { await InstallAsync(owner, r.test); return; }
                _declinedTest = r.test.version;
                return;
            }
            if (stableNew) await AutoStableAsync(owner, r.stable!);
        }
        catch (Exception e) { Logger.Warn("Updater: " + e.Message); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Empty or whitespace notes add nothing; otherwise they are trimmed and put after a blank
    /// line.
    /// </summary>
    static string Notes(Rel r) => string.IsNullOrWhiteSpace(r.notes) ? "" : "\n\n" + r.notes.Trim();

    /// <summary>
    /// Shown on the owner's dispatcher with Yes as the default; only an explicit Yes gives true.
    /// </summary>
    static Task<bool> Ask(Window owner, string text, string title) =>
        owner.Dispatcher.InvokeAsync(() =>
            MessageBox.Show(owner, text, "Личный кабинет — " + title,
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes).Task;

    static async Task<Resp?> FetchAsync(string? token, int timeoutSec = 15)
    {
        // A new client is made per call with the caller's timeout (15 s for checks, 8 s at
        // startup).
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Ua("update-check"));
        var url = $"{App.ServerBase}/api/app/update?platform=windows&v={CurrentVersion()}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // The bearer token is attached only when it is under 4096 characters and has exactly three
        // dot-separated segments; otherwise the request goes anonymously.
        if (!string.IsNullOrEmpty(token) && token.Length < 4096 && token.Count(c => c == '.') == 2)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var resp = await http.SendAsync(req);
            // Any non-success status, including 401, gives null, which callers treat the same as
            // being offline.
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync();
            // Case-insensitive matching maps JSON fields onto the lower-case record parameters of
            // Resp and Rel.
            return JsonSerializer.Deserialize<Resp>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e) { Logger.Warn("Updater fetch: " + e.Message); return null; }
    }

    /// <summary>
    /// Accepts only a relative download path under /api/app/dl/ and resolves it against ServerBase.
    /// For example, "/api/app/dl/setup.exe" with an https base becomes that host's URL. Absolute
    /// URLs fail the prefix test.
    /// </summary>
    public static Uri? SafeUri(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (!url.StartsWith("/api/app/dl/", StringComparison.Ordinal)) return null;   // только путь загрузки на нашем сервере
        if (url.Contains("..")) return null;
        var baseUri = new Uri(App.ServerBase);
        if (!Uri.TryCreate(baseUri, url, out var u)) return null;
        // Also rejects the result when ServerBase itself is not https or the resolved host
        // differs.
        if (u.Scheme != Uri.UriSchemeHttps || !string.Equals(u.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)) return null;
        return u;
    }

    /// <summary>Скачать и запустить тихую установку. Возвращает false при любой ошибке.</summary>
    static async Task<bool> InstallAsync(Window owner, Rel rel, Action<string>? progress = null)
    {
        var uri = SafeUri(rel.url);
        // Only the length is checked here; the real check is the comparison with the hex digest
        // computed while downloading.
        var expectedSha = (rel.sha256 ?? "").Trim().ToLowerInvariant();
        if (uri is null || expectedSha.Length != 64) { Logger.Warn($"Updater: отклонено — ссылка {rel.url}, sha256 {expectedSha.Length}"); progress?.Invoke("Ошибка: неверная ссылка на обновление"); return false; }
        _installing = true;
        try
        {
            // A fixed temp path, so each install overwrites the previous download.
            var tempDir = Path.Combine(Path.GetTempPath(), "ZenneTroUpdate");
            Directory.CreateDirectory(tempDir);
            var path = Path.Combine(tempDir, "ZenneTro_Setup.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd(Ua("update-fetch"));
                using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) { progress?.Invoke($"Ошибка скачивания: {(int)resp.StatusCode}"); Logger.Warn($"Updater download: HTTP {(int)resp.StatusCode}"); return false; }
                // Falls back to the size the server announced when there is no Content-Length; a
                // total of 0 turns off percentage reporting.
                var total = resp.Content.Headers.ContentLength ?? rel.size;
                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = File.Create(path);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[65536]; long got = 0; int lastPct = -1;
                while (true)
                {
                    int n = await src.ReadAsync(buf);
                    if (n <= 0) break;
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    hash.AppendData(buf, 0, n);
                    got += n;
                    // Reported only when the whole percent changes. With a total of 1,000,000, the
                    // first 65,536-byte chunk reports 6%.
                    if (total > 0) { int pct = (int)(got * 100 / total); if (pct != lastPct) { lastPct = pct; progress?.Invoke($"Скачивание… {pct}%"); } }
                }
                var localSha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (localSha != expectedSha) { Logger.Warn($"Updater: SHA-256 mismatch (got {localSha}, want {expectedSha})"); progress?.Invoke("Ошибка: файл повреждён при скачивании — попробуйте ещё раз"); return false; }
            }
            // Checked again and held open until started, so the file cannot be swapped after the check.
            using var verified = AutoUpdate.OpenVerified(path, expectedSha);
            if (verified is null) { Logger.Warn("Updater: установщик изменился после проверки"); progress?.Invoke("Ошибка: файл повреждён при скачивании — попробуйте ещё раз"); return false; }
            progress?.Invoke("Запуск установки…");
            Logger.Info("Updater: installing " + rel.version);
            // Inno-style silent switches; /LAUNCH=1 is passed along to the installer unchanged.
            Process.Start(new ProcessStartInfo { FileName = path, Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH=1", UseShellExecute = true });
            _launched = true;
            // Shutdown is marshalled to the UI thread because this method can resume on a pool
            // thread.
            await owner.Dispatcher.InvokeAsync(() => System.Windows.Application.Current.Shutdown());
            return true;
        }
        catch (Exception e)
        {
            Logger.Warn("Updater install: " + e.Message);
            progress?.Invoke("Не удалось установить: " + e.Message);
            return false;
        }
        finally { _installing = false; }
    }

    // ── Авто-установка: скачать сразу, поставить когда спокойно ─────────────────

    /// <summary>Нормализованный sha256 пакета.</summary>
    static string Sha(Rel r) => (r.sha256 ?? "").Trim().ToLowerInvariant();

    /// <summary>Стабильная новее нашей: скачать в фоне или спросить пользователя.</summary>
    static async Task AutoStableAsync(Window owner, Rel rel)
    {
        // Dir() is read on each call, so a replaced Dir delegate takes effect at once.
        var store = new AutoUpdate.Store(Dir());
        var cur = _ready;
        // The staged build counts only if both version and hash match; a re-published build with
        // the same version but a new hash is not treated as ready.
        bool readyThis = cur is not null && cur.Version == rel.version && cur.Sha256 == Sha(rel);
        // ForStable combines past install attempts, readiness, how long the build has been staged
        // and whether it was already asked about. Any plan other than Stage or Ask does nothing.
        switch (AutoUpdate.ForStable(store.AttemptsFor(rel.version), readyThis, cur?.Since, Now(), _askedStable == rel.version))
        {
            case AutoUpdate.StablePlan.Stage:
                await StageAsync(store, rel); break;
            case AutoUpdate.StablePlan.Ask:
                // Recorded before the prompt, so a concurrent or later check does not ask about
                // this version again.
                _askedStable = rel.version;
                var ok = await AskUser(owner,
                    $"Доступна новая версия: {rel.version}\nСейчас: {CurrentVersion()}" + Notes(rel)
                    + "\n\nУстановить сейчас?", "Обновление");
                // An already staged file is launched directly; otherwise the full download path
                // runs.
                if (ok) { if (readyThis) await InstallReadyNowAsync(); else await InstallAsync(owner, rel); }
                break;
        }
    }

    /// <summary>Скачать в фоне и сверить sha256; готовый файл остаётся открытым как замок.</summary>
    static async Task StageAsync(AutoUpdate.Store store, Rel rel)
    {
        var sha = Sha(rel);
        // Rejected before any file work, so a bad version or hash never clears an existing stage.
        if (!AutoUpdate.TryVer(rel.version, out _) || !AutoUpdate.IsSha(sha))
        { Logger.Warn($"Updater: отклонено — версия {rel.version}, sha256 {sha.Length}"); return; }
        // Drops the current ready build first, so its lock is released and listeners see nothing
        // ready while the store is reused.
        SetReady(null);
        var staged = store.LoadMeta();
        // Attempts carry over only for the same version; a new version starts at 0.
        var attempts = staged is not null && staged.Version == rel.version ? staged.Attempts : 0;
        // An earlier download is reused when its metadata matches and the file still hashes to the
        // expected value.
        FileStream? verified = staged is not null && staged.Version == rel.version && staged.Sha256 == sha
            ? AutoUpdate.OpenVerified(store.ExePath, sha) : null;
        if (verified is null)
        {
            store.Clear();
            Directory.CreateDirectory(store.Dir);
            Logger.Info("Updater: скачиваем " + rel.version + " в фоне");
            // Downloads to a separate part file, so a partial download never sits at ExePath.
            if (!await Download(rel, store.PartPath)) { store.Clear(); return; }
            try { File.Move(store.PartPath, store.ExePath, overwrite: true); }
            catch (Exception e) { Logger.Warn("Updater stage: " + e.Message); store.Clear(); return; }
            // Verified again after the move; the returned stream becomes the lock kept in
            // ReadyRel.
            verified = AutoUpdate.OpenVerified(store.ExePath, sha);
            if (verified is null) { store.Clear(); return; }
        }
        // Metadata is saved only after the file is verified, so the stored version and hash always
        // describe a checked file.
        store.Save(new AutoUpdate.Staged(rel.version, sha, attempts));
        SetReady(new ReadyRel(rel.version, sha, verified, Now()));
        Logger.Info("Updater: " + rel.version + " скачана и сверена — поставится при выходе или при следующем запуске");
    }

    static async Task<bool> DownloadToAsync(Rel rel, string partPath)
    {
        var uri = SafeUri(rel.url);
        if (uri is null) { Logger.Warn("Updater stage: отклонена ссылка " + rel.url); return false; }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromHours(1) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(Ua("update-stage"));
            using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) { Logger.Warn($"Updater stage: HTTP {(int)resp.StatusCode}"); return false; }
            using var src = await resp.Content.ReadAsStreamAsync();
            // CopyHashedAsync returns the digest of the written bytes, and the comparison uses the
            // same normalized form as Sha.
            var got = await AutoUpdate.CopyHashedAsync(src, partPath, resp.Content.Headers.ContentLength ?? rel.size);
            if (got == Sha(rel)) return true;
            Logger.Warn($"Updater stage: SHA-256 mismatch (got {got}, want {Sha(rel)})");
            return false;
        }
        catch (Exception e) { Logger.Warn("Updater stage download: " + e.Message); return false; }
    }

    /// <summary>Смена готового релиза — всегда через эту точку: старый замок освобождается, подписчики уведомляются.</summary>
    static void SetReady(ReadyRel? r)
    {
        var old = _ready; _ready = r;
        // The old stream is not disposed when the new ReadyRel reuses it; dispose errors are
        // ignored.
        if (old is not null && !ReferenceEquals(old.Lock, r?.Lock)) try { old.Lock.Dispose(); } catch { }
        // Listener exceptions are logged so they cannot interrupt staging or startup.
        try { ReadyChanged?.Invoke(r?.Version); }
        catch (Exception e) { Logger.Warn("Updater ReadyChanged: " + e.Message); }
    }

    /// <summary>Ровно один раз за запуск: поставить скачанное обновление, если сервер его подтверждает.</summary>
    public static async Task<bool> TryInstallStagedAtStartAsync(Action<string> status)
    {
        if (_startChecked) return false;
        _startChecked = true;
        try
        {
            var store = new AutoUpdate.Store(Dir());
            Version cur = CurrentVersion();
            bool human = AutoUpdate.IsHuman(IdleMs());
            var staged = store.Load();
            // The first pass has no server data. Only AskServer leads to the network call; Discard
            // clears the stage; anything else leaves it in place.
            var act = AutoUpdate.AtStart(staged, cur, human, false, null, null);
            if (act == AutoUpdate.StartAct.Discard) { store.Clear(); return false; }
            if (act != AutoUpdate.StartAct.AskServer || staged is null) return false;
            status("// проверяем обновление " + staged.Version + "...");
            var fr = await Fetch(null, 8);               // без токена
            // The second pass gets the server's current stable version and hash, so a stage that
            // is no longer confirmed is discarded or kept without installing.
            act = AutoUpdate.AtStart(staged, cur, human, true, fr?.stable?.version, fr?.stable?.sha256);
            if (act == AutoUpdate.StartAct.Discard) { store.Clear(); return false; }
            if (act != AutoUpdate.StartAct.Install) return false;   // сервер не подтвердил
            // Opened and held so the file checked here is the one the installer runs.
            var verified = AutoUpdate.OpenVerified(store.ExePath, staged.Sha256);
            if (verified is null) { store.Clear(); return false; }         // файл пропал или не совпадает
            // The attempt counter is saved before launching, so it is recorded even if the process
            // ends during the launch.
            store.Save(staged with { Attempts = staged.Attempts + 1 });
            Logger.Info($"Updater: автоустановка {staged.Version} при запуске (попытка {staged.Attempts + 1})");
            status("// устанавливаем обновление " + staged.Version + " · подтвердите в окне Windows");
            // Returns true only when the start was confirmed within LaunchWaitMs and Quit was
            // requested.
            if (await LaunchAsync(store.ExePath, relaunch: true) == true) return true;
            // When the start failed or is still pending, the verified stream becomes the lock of a
            // ready build so the button or exit path can retry.
            SetReady(new ReadyRel(staged.Version, staged.Sha256, verified, Now())); // запуск не подтверждён — остаётся готовым
            return false;
        }
        catch (Exception e) { Logger.Warn("Updater start: " + e.Message); return false; }
    }

    /// <summary>Запуск установщика в фоне. null — запуск не завершился за LaunchWaitMs, исход обработается позже.</summary>
    static async Task<bool?> LaunchAsync(string path, bool relaunch)
    {
        _launchPending = true;
        var psi = AutoUpdate.InstallerStart(path, relaunch);
        // Start runs on a pool thread so a blocking start, such as an elevation prompt, does not
        // hold the caller.
        var t = Task.Run(() => Start(psi));
        if (await Task.WhenAny(t, Task.Delay(LaunchWaitMs)) != t)
        {
            // After a timeout the outcome is handled later: success still marks launched and
            // quits, and failure or an exception clears the pending flag.
            _ = t.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion && x.Result) { _launched = true; Quit(); }
                else _launchPending = false;             // запуск не удался — ждать нечего
            }, TaskScheduler.Default);
            return null;
        }
        // A Start that throws leaves the task Faulted and is treated as a failure, not rethrown.
        if (t.Status == TaskStatus.RanToCompletion && t.Result) { _launched = true; Quit(); return true; }   // _launchPending не сбрасываем
        _launchPending = false;
        return false;
    }

    /// <summary>Установка готового обновления по кнопке.</summary>
    public static async Task InstallReadyNowAsync()
    {
        // Does nothing when nothing is staged or a launch has already been started or is pending.
        var r = _ready; if (r is null || _launched || _launchPending) return;
        Logger.Info("Updater: установка " + r.Version + " по кнопке");
        await LaunchAsync(new AutoUpdate.Store(Dir()).ExePath, relaunch: true);
    }

    /// <summary>Выход из приложения: по решению AutoUpdate.AtExit ставит готовое обновление.</summary>
    public static void OnAppExit(bool sessionEnding)
    {
        try
        {
            var r = _ready;
            var store = new AutoUpdate.Store(Dir());
            // Metadata is read only when a build is ready in memory.
            var staged = r is null ? null : store.Load();
            if (!AutoUpdate.AtExit(r is not null, staged, r?.Version, sessionEnding, _launched || _launchPending)) return;
            store.Save(staged! with { Attempts = staged!.Attempts + 1 });
            Logger.Info($"Updater: автоустановка {r!.Version} при выходе (попытка {staged.Attempts + 1})");
            // relaunch is false because the app is already exiting. Start is called directly,
            // without LaunchAsync's wait or Quit.
            if (Start(AutoUpdate.InstallerStart(store.ExePath, relaunch: false))) _launched = true;
        }
        catch (Exception e) { Logger.Warn("Updater exit: " + e.Message); }
    }

    /// <summary>Сброс состояния между тестами.</summary>
    internal static void ResetForTests() { SetReady(null); _askedStable = null; _startChecked = _launchPending = _launched = false; }

    // ── обязательное обновление с сервера: окно без выбора, кроме выхода ──
    static void ShowMandatory(MainWindow owner, Rel rel)
    {
        // Only one mandatory window exists at a time; a repeat call brings the existing one
        // forward.
        if (_mandatoryWin is not null) { _mandatoryWin.Activate(); return; }   // окно уже открыто
        var status = new TextBlock { Margin = new Thickness(0, 12, 0, 0), Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        var btn = new Button { Content = "ОБНОВИТЬ СЕЙЧАС", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 0, 10, 0), IsDefault = true };
        var quit = new Button { Content = "Выйти", Padding = new Thickness(18, 8, 18, 8) };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Нужно обновить приложение", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = $"Версия {CurrentVersion()} больше не поддерживается. Новая — {rel.version}." + Notes(rel) + "\n\nБез обновления приложение не работает. Обновление займёт минуту, Windows спросит права администратора." });
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        actions.Children.Add(btn); actions.Children.Add(quit);
        panel.Children.Add(actions);
        panel.Children.Add(status);
        var w = new Window
        {
            Title = "Личный кабинет — обязательное обновление", Content = panel, Width = 520, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = true, Topmost = true,
        };
        // Setting Owner can throw in WPF, for example when the owner was never shown; the dialog
        // then opens without an owner.
        try { w.Owner = owner; } catch { }
        bool allowClose = false;
        // Both buttons stay disabled during the install. Progress text is marshalled to the
        // window's dispatcher. On failure the buttons return and the main one becomes a retry.
        async void Install()
        {
            btn.IsEnabled = quit.IsEnabled = false;
            if (!await InstallAsync(owner, rel, s => w.Dispatcher.InvokeAsync(() => status.Text = s)))
            { btn.IsEnabled = quit.IsEnabled = true; btn.Content = "ПОВТОРИТЬ"; }
        }
        btn.Click += (_, _) => Install();
        quit.Click += (_, _) => { allowClose = true; System.Windows.Application.Current.Shutdown(); };
        // Closing the window any other way turns into an app shutdown unless an install is
        // running. allowClose is set first so the Closing raised during shutdown is not cancelled
        // again.
        w.Closing += (_, e) => { if (!allowClose && !_installing) { e.Cancel = true; allowClose = true; System.Windows.Application.Current.Shutdown(); } };
        // Cleared on close so a later check can open a new window.
        w.Closed += (_, _) => _mandatoryWin = null;
        _mandatoryWin = w;
        Logger.Info($"Updater: mandatory {rel.version} (current {CurrentVersion()})");
        w.ShowDialog();
    }

    /// <summary>Разбор тэга релиза: допустимы префикс v, хвост после - или + и четвёртый компонент номера.</summary>
    public static bool TryParse(string? s, out Version version)
    {
        // On failure the out value stays 0.0.0.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        var t = s.Trim().TrimStart('v', 'V');
        int cut = t.IndexOfAny(['-', '+']);
        // Drops any pre-release or build suffix: "v1.5.0-beta+3" becomes "1.5.0", and "2.1" gives
        // 2.1.0. A lone "3" fails, because Version.TryParse needs at least two parts.
        if (cut >= 0) t = t[..cut];
        if (!Version.TryParse(t, out var v)) return false;
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        return true;
    }

    /// <summary>
    /// The server's update answer. Only stable, test and mandatory are read in this class.
    /// </summary>
    public record Resp(string platform, Rel? stable, bool mandatory, string? min_version, string? role, Rel? test);
    /// <summary>
    /// One release. sha256 is hex, size is the fallback when Content-Length is missing, and url
    /// must pass SafeUri.
    /// </summary>
    public record Rel(string version, int? code, string sha256, long size, string notes, string released_at, string url);
}

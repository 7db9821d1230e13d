/*
 * Hosts a web account page in a WebView2 control inside a WPF window with its own title bar, and
 * keeps that page limited to a fixed list of HTTPS hosts. The constructor restores saved window
 * bounds and starts InitWebView, which builds the browser environment, wires every WebView2 event
 * and injects a script object that the page uses to read broadcast presets and post messages back.
 * On the first successful start, StartAsync copies localStorage login state from OldUrl to AppUrl
 * once and then opens the start page. Browser crashes go through ScheduleRecovery, which reloads
 * the page or rebuilds the control and returns it to the same page. Several flags shared across
 * handlers tie these paths together: _webViewReady, the three fullscreen flags and the
 * pending-recovery flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace ZenneTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Base address of the app; the start page, the request filters, the session copy target
        /// and the fallback URL are all built from it.
        /// </summary>
        internal const string AppUrl = "https://cabinet.example";
        private const string StartPath = "/cabinet/";
        /// <summary>
        /// Host allow-list, compared case-insensitively by IsAllowedHost and also embedded in the
        /// injected script, so the C# checks and the page-side check use the same hosts.
        /// </summary>
        private static readonly string[] AllowedHosts = { "cabinet.example", "www.cabinet.example", "legacy.example", "www.legacy.example", "x.legacy.example" };
        /// <summary>
        /// Folders probed in order when the default WebView2 runtime lookup fails; each must hold
        /// msedgewebview2.exe directly or in a subfolder.
        /// </summary>
        private static readonly string[] FallbackBrowserExecutableFolders =
        {
            @"C:\Windows\System32\Microsoft-Edge-WebView",
            @"C:\Program Files (x86)\Microsoft\EdgeWebView\Application",
            @"C:\Program Files\Microsoft\EdgeWebView\Application",
        };

        /// <summary>
        /// True only while webView.CoreWebView2 exists and is fully set up; RecreateWebView clears
        /// it before disposing the control, so any code that touches CoreWebView2 checks it first.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// Set by OnNavigationCompleted after a failed navigation and read by NetBanner through a
        /// delegate.
        /// </summary>
        private bool _navFailed;
        private const bool DevToolsEnabled = false;
        private const string OldUrl = "https://legacy.example";
        private TrayIcon? _tray;
        private WindowFit? _fit;
        private readonly NetBanner _net;
        private bool _recoveryPending;
        private bool _startupDone;
        /// <summary>
        /// Times of recent recoveries in UTC. ScheduleRecovery drops entries older than two
        /// minutes, so the count shows how often recovery has run lately.
        /// </summary>
        private readonly List<DateTime> _recoveries = new();
        /// <summary>
        /// _fsByKey records an F11 request and _fsByPage records a page fullscreen element; _fs is
        /// the window's real fullscreen state, and the window leaves fullscreen only when neither
        /// request remains.
        /// </summary>
        private bool _fsByKey, _fsByPage, _fs;
        /// <summary>
        /// Window state to return to when fullscreen ends; a minimized state is saved as Normal.
        /// </summary>
        private WindowState _preFsState;
        private readonly System.Windows.Threading.DispatcherTimer _updateTimer = new();
        /// <summary>
        /// Time of the last page-requested update check; MinValue lets the first request through.
        /// </summary>
        private DateTime _lastPageUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Marker file in the user data folder; while it exists, StartAsync skips the session copy.
        /// </summary>
        private const string MovedFlag = "moved-to-talrarex.flag";
        private BroadcastPresets _presets = BroadcastPresets.Load();
        /// <summary>
        /// Id of the current document-created script registration, kept so the next install can
        /// remove it first.
        /// </summary>
        private string? _presetsScriptId;
        /// <summary>
        /// Re-entry guard so that only one settings dialog is open at a time.
        /// </summary>
        private bool _settingsOpen;

        public MainWindow()
        {
            InitializeComponent();
            // NetBanner receives delegates instead of the controls: set and read the status text,
            // run an action on the UI thread after a delay, read the ready and failed flags,
            // renavigate to the current or default app page, and get the normal status text.
            _net = new NetBanner(SetStatus, () => tbStatus.Text, AfterOnUi, () => _webViewReady, () => _navFailed, () => webView.CoreWebView2.Navigate(GetCurrentAppUrlOrDefault()), () => StatusNormal);
            // Bounds are restored before the window is shown, so the saved size and position apply
            // from the start.
            RestoreWindowBounds();
            // InitWebView is async void; the constructor continues while the environment is
            // created, so _webViewReady stays false until setup finishes.
            InitWebView();
            _tray = new TrayIcon(this);
            Updater.ReadyChanged += OnUpdateReady;
            StateChanged += (_, _) => UpdateMaxRestoreIcon();
            Closing += OnWindowClosing;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _updateTimer.Interval = TimeSpan.FromSeconds(15);
            // The first tick comes 15 seconds after Loaded starts the timer; the tick then changes
            // the interval to three hours, so later checks run every three hours.
            _updateTimer.Tick += (_, _) => { _updateTimer.Interval = TimeSpan.FromHours(3); _ = RunUpdateCheckAsync(); };
            Loaded += (_, _) => _updateTimer.Start();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // WindowFit needs the window handle, which exists only from OnSourceInitialized on, so
            // it cannot attach in the constructor.
            _fit = WindowFit.Attach(this);
        }

        // ---------- WebView2 ----------
        private async void InitWebView(string? resumeUrl = null)
        {
            try
            {
                // The user data folder is under the roaming AppData directory, so cookies and
                // localStorage survive restarts and control rebuilds.
                var env = await CreateWebView2EnvironmentWithFallback(UserDataDir());
                await webView.EnsureCoreWebView2Async(env);

                var s = webView.CoreWebView2.Settings;
                s.IsStatusBarEnabled = false;
                s.AreDefaultContextMenusEnabled = false;
                s.IsZoomControlEnabled = true;
                s.IsWebMessageEnabled = true;
                s.AreDevToolsEnabled = DevToolsEnabled;
                s.IsGeneralAutofillEnabled = false;
                s.IsPasswordAutosaveEnabled = false;
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // The app tag with major.minor.build from the assembly version is appended only
                // when the agent does not already carry it, so the suffix never appears twice.
                if (!s.UserAgent.Contains("MimevikDesktop/"))
                    s.UserAgent += $" MimevikDesktop/{ver?.Major}.{ver?.Minor}.{ver?.Build}";

                webView.CoreWebView2.PermissionRequested += OnPermissionRequested;
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                webView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;

                // Only documents, scripts and stylesheets from AppUrl and OldUrl raise
                // WebResourceRequested; other requests skip the handler.
                var filters = new[]
                {
                    CoreWebView2WebResourceContext.Document,
                    CoreWebView2WebResourceContext.Script,
                    CoreWebView2WebResourceContext.Stylesheet
                };
                foreach (var ctx in filters)
                {
                    webView.CoreWebView2.AddWebResourceRequestedFilter(AppUrl + "/*", ctx);
                    webView.CoreWebView2.AddWebResourceRequestedFilter(OldUrl + "/*", ctx);
                }

                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                webView.CoreWebView2.ProcessFailed += OnProcessFailed;
                webView.CoreWebView2.ContainsFullScreenElementChanged += OnContainsFullScreenElementChanged;
                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                // CoreWebView2 is re-created on recovery — previous bridge registration went away together with it.
                _presetsScriptId = null;
                // Installed before the first navigation, so the bridge object already exists when
                // the first page document is created.
                await InstallPresetsScriptAsync();

                _webViewReady = true;
                // After this, a later failure in InitWebView is treated as a crash to recover
                // from, not as a missing runtime.
                _startupDone = true;
                // A rebuilt control goes back to its page; the start runs once.
                if (resumeUrl != null) webView.CoreWebView2.Navigate(resumeUrl);
                else _ = StartAsync();
            }
            catch (Exception ex)
            {
                // Either the environment could not be created or the control failed to initialise;
                // the message is shown in the status line as well as logged.
                Logger.Error("InitWebView: " + ex);
                tbStatus.Text = "// ошибка WebView2: " + ex.Message;
                // On a first start this points the user to installing the runtime; after a rebuild
                // it schedules another full rebuild, which the recovery counter slows to 30
                // seconds after repeats.
                if (!_startupDone) ShowWebView2MissingMessage();
                else ScheduleRecovery(recreate: true);
            }
        }

        // ---------- Updates ----------
        private async Task RunUpdateCheckAsync()
        {
            try
            {
                // The token may be null; the update check is still made with a null token.
                var token = await PageTokenAsync();
                await Updater.CheckAsync(this, token);
            }
            catch (Exception e)
            {
                Logger.Warn("RunUpdateCheck: " + e.Message);
            }
        }

        private async Task<string?> PageTokenAsync()
        {
            // Before setup finishes there is no CoreWebView2 to run a script in.
            if (!_webViewReady) return null;
            try
            {
                var cur = webView.Source;
                // The token is read only from an HTTPS page on an allowed host, so another site's
                // localStorage is never read.
                if (cur == null || cur.Scheme != Uri.UriSchemeHttps || !IsAllowedHost(cur.Host)) return null;
                var raw = await webView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{return localStorage.getItem('token');}catch(e){return null;}})()");
                // ExecuteScriptAsync returns the result as JSON, so a string arrives quoted and a
                // missing item arrives as the literal null; deserializing unwraps the quotes, for
                // example a raw value of "\"abc\"" gives abc.
                return string.IsNullOrEmpty(raw) || raw == "null"
                    ? null
                    : JsonSerializer.Deserialize<string>(raw);
            }
            catch { return null; }
        }

        // ---------- Переезд устаревшего домена на стабильный ----------
        private static string UserDataDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneTro");

        /// <summary>
        /// Runs once after the first successful InitWebView; a rebuilt control navigates back to
        /// its page instead.
        /// </summary>
        private async Task StartAsync()
        {
            // The flag path uses the same folder as the WebView2 user data, so both stay together.
            var flagPath = Path.Combine(UserDataDir(), MovedFlag);
            if (!File.Exists(flagPath))
            {
                try
                {
                    // The flag holds the UTC time of the copy in round-trip format; it is written
                    // only when MoveSessionAsync returns true, and a thrown exception leaves it
                    // unwritten.
                    if (await MoveSessionAsync())
                        File.WriteAllText(flagPath, DateTime.UtcNow.ToString("o"));
                }
                catch (Exception e)
                {
                    Logger.Warn("MoveSession: " + e.Message);
                }
                finally
                {
                    // Чёрный экран мешал войти в кабинет, если перенос не удался.
                    webView.Visibility = Visibility.Visible;
                }
            }

            // When a staged update starts installing, the method returns here and never opens the
            // start page; the callback shows update progress in the status line.
            if (await Updater.TryInstallStagedAtStartAsync(s => tbStatus.Text = s)) return;

            // A crash during the session copy can clear _webViewReady, so this is checked again
            // before navigating.
            if (_webViewReady)
                webView.CoreWebView2.Navigate(AppUrl + StartPath);
        }

        /// <summary>
        /// Старый домен уходит, сессия мигранту не переносится само: всем пришлось бы
        /// входить заново. localStorage привязан к домену, значит состояние входа копируется
        /// явно.
        /// Флаг ставится только после успешного переноса, иначе он попробует ещё раз
        /// на следующем запуске.
        /// </summary>
        private async Task<bool> MoveSessionAsync()
        {
            // The control is hidden during the copy so the user does not see the two intermediate
            // pages; StartAsync shows it again in its finally block.
            tbStatus.Text = "// переносим вход на новый адрес...";
            webView.Visibility = Visibility.Hidden;

            // Any page on the old origin gives access to its localStorage; 15 seconds is the time
            // limit for loading it.
            if (!await NavigateAndWaitAsync(OldUrl + "/downloads/version.json", 15_000))
            {
                Logger.Warn("MoveSession: старый адрес не открылся — попробуем при следующем запуске");
                return false;
            }
            // Reads every localStorage pair except one saved-login key into an object and returns
            // it as a JSON string; on a script error it returns null.
            var raw = await webView.CoreWebView2.ExecuteScriptAsync(
                "(function(){try{var o={};" +
                "for(var i=0;i<localStorage.length;i++){var k=localStorage.key(i);" +
                "if(k!=='mimevik.savedLogin')o[k]=localStorage.getItem(k);}" +
                "return JSON.stringify(o);}catch(e){return null;}})()");
            var json = string.IsNullOrEmpty(raw) || raw == "null" ? null : JsonSerializer.Deserialize<string>(raw);
            // A null result means the read failed, so false is returned and the copy is tried
            // again on the next start.
            if (json == null) return false;
            // An empty object means there was nothing to copy, which counts as success, so the
            // flag is written and the copy is not repeated.
            if (json == "{}")
            {
                Logger.Info("MoveSession: на старом адресе входа не было");
                return true;
            }

            // На целевом домене свои значения приоритетнее старых — не перезаписываем.
            if (!await NavigateAndWaitAsync(AppUrl + "/favicon.ico", 15_000))
            {
                Logger.Warn("MoveSession: новый адрес не открылся — попробуем при следующем запуске");
                return false;
            }
            // The JSON text is passed straight in as an object literal argument. Only string
            // values are copied, and only keys with no value yet on the new origin, and the script
            // returns the count of keys it set; for example, with keys a and b where b already
            // exists, it sets a and returns 1.
            var copied = await webView.CoreWebView2.ExecuteScriptAsync(
                "(function(d){try{var n=0;for(var k in d){if(Object.prototype.hasOwnProperty.call(d,k)" +
                "&&typeof d[k]==='string'&&localStorage.getItem(k)===null){localStorage.setItem(k,d[k]);n++;}}" +
                "return n;}catch(e){return -1;}})(" + json + ")");
            Logger.Info("MoveSession: перенесено ключей " + copied);
            // Zero copied keys still counts as success; only the -1 from the script's catch block
            // makes the copy run again on the next start.
            return copied != "-1";
        }

        /// <summary>
        /// Returns true only if the navigation completes successfully within the time limit; a
        /// timeout or failed navigation gives false.
        /// </summary>
        private async Task<bool> NavigateAndWaitAsync(string url, int timeoutMs)
        {
            var core = webView.CoreWebView2;
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // NavigationCompleted event callback.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Done(object? s, CoreWebView2NavigationCompletedEventArgs e) => tcs.TrySetResult(e.IsSuccess);
            // The handler is attached before Navigate is called, so a fast completion cannot be
            // missed.
            core.NavigationCompleted += Done;
            try
            {
                core.Navigate(url);
                // The delay is not cancelled; after a timeout a late completion only sets the
                // result of a task nobody awaits.
                var whichOne = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
                return whichOne == tcs.Task && tcs.Task.Result;
            }
            finally { core.NavigationCompleted -= Done; }
        }

        // ---------- Broadcast presets bridge ----------
        /// <summary>
        /// Страница подхватывает пресеты и их смену, а приложение получает запрос
        /// на окно настроек. Мост работает только на allowlist-доменах — чужая страница до него не дотянется.
        /// </summary>
        private string PresetsScript()
        {
            // Builds a JavaScript array literal of quoted host names, which the script checks
            // location.hostname against.
            var hosts = string.Join(",", AllowedHosts.Select(a => "'" + a + "'"));
            var js = _presets.ToJs();
            // The script runs on each new document and leaves at once on non-HTTPS pages or on
            // hosts outside the list; otherwise it sets a window object holding the presets, two
            // functions that post fixed strings back to the host, and the current app version.
            return
                "(function(){try{var h=location.hostname;" +
                "if(location.protocol!=='https:'||[" + hosts + "].indexOf(h)<0)return;" +
                "window.MimevikDesktop={presets:" + js + ",openBroadcastSettings:function(){try{window.chrome.webview.postMessage('openBroadcastSettings');}catch(e){}}," +
                "checkUpdates:function(){try{window.chrome.webview.postMessage('checkUpdates');}catch(e){}},version:'" + Updater.CurrentVersion() + "'};}catch(e){}})();";
        }

        private async Task InstallPresetsScriptAsync()
        {
            try
            {
                var core = webView.CoreWebView2;
                // The old registration is removed first, so only one copy of the script, with the
                // newest presets, runs on each new document.
                if (_presetsScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(_presetsScriptId);
                // This applies to documents created from now on; a page that is already open keeps
                // its old object until OpenBroadcastSettings updates it.
                _presetsScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(PresetsScript());
            }
            catch (Exception e) { Logger.Warn("InstallPresetsScript: " + e.Message); }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Messages are accepted only from HTTPS pages on allowed hosts; any other source
                // is ignored.
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src)
                    || src.Scheme != Uri.UriSchemeHttps || !IsAllowedHost(src.Host)) return;
                string? msg = null;
                // TryGetWebMessageAsString throws for non-string messages, so msg stays null and
                // nothing matches.
                try { msg = e.TryGetWebMessageAsString(); } catch { /* не строка */ }
                // The dialog is queued on the dispatcher so the modal ShowDialog does not run
                // inside the WebView2 event callback.
                if (msg == "openBroadcastSettings") Dispatcher.InvokeAsync(OpenBroadcastSettings);
                else if (msg == "checkUpdates"
                         && DateTime.UtcNow - _lastPageUpdateCheck > TimeSpan.FromMinutes(1))
                {
                    // Page requests are limited to one per minute: a request 30 seconds after the
                    // last one is ignored, and one 61 seconds after it runs.
                    _lastPageUpdateCheck = DateTime.UtcNow;
                    Dispatcher.InvokeAsync(() => RunUpdateCheckAsync());
                }
            }
            catch { /* битое сообщение не должно ронять окно */ }
        }

        private async void OpenBroadcastSettings()
        {
            // The flag is cleared in finally, so even a failed dialog opening lets the next
            // request through.
            if (_settingsOpen) return;
            _settingsOpen = true;
            try
            {
                // Если приложение ещё не сохраняло пресеты, берём выбор HQ с сайта (localStorage 'mimevik.forceHQ').
                bool? siteHq = null;
                // The site's HQ choice is used only while the app has never saved presets of its
                // own.
                if (_webViewReady && !_presets.Configured)
                {
                    try
                    {
                        var raw = await webView.CoreWebView2.ExecuteScriptAsync(
                            "(function(){try{return localStorage.getItem('mimevik.forceHQ');}catch(e){return null;}})()");
                        // The script result is JSON, so a stored "1" arrives as a quoted string;
                        // any other value, or a missing item, leaves the choice unknown.
                        siteHq = raw == "\"1\"" ? true : raw == "\"0\"" ? false : null;
                    }
                    catch { }
                }
                var win = new BroadcastSettingsWindow(_presets, siteHq) { Owner = this };
                // Cancelling or closing the dialog keeps the current presets and saves nothing.
                if (win.ShowDialog() != true) return;
                _presets = win.Result;
                _presets.Save();
                Logger.Info($"Broadcast presets saved: hq={_presets.Hq} codec={_presets.Codec}");
                // The presets are already saved to disk, so without a ready WebView2 they are only
                // applied on the next injection.
                if (!_webViewReady) return;
                await InstallPresetsScriptAsync();
                var js = _presets.ToJs();
                // Pushes the new presets to the page that is already open: it replaces the presets
                // on the bridge object and calls the page's change callback if the page defines
                // one.
                _ = webView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{var p=" + js + ";if(window.MimevikDesktop)window.MimevikDesktop.presets=p;" +
                    "if(window.onBroadcastPresetsChanged)window.onBroadcastPresetsChanged(p);}catch(e){}})()");
            }
            catch (Exception e) { Logger.Warn("OpenBroadcastSettings: " + e.Message); }
            finally { _settingsOpen = false; }
        }

        // ---------- Title bar: update button & menu ----------
        private void BtnBroadcastSettings_Click(object sender, RoutedEventArgs e) => OpenBroadcastSettings();

        /// <summary>
        /// Called with a version when an update has been downloaded and with null when none is
        /// ready; the button and tray balloon follow that value.
        /// </summary>
        private void OnUpdateReady(string? version)
        {
            try
            {
                // The work is queued on the dispatcher so the controls are touched on the UI
                // thread, whichever thread raises ReadyChanged.
                Dispatcher.InvokeAsync(() =>
                {
                    btnUpdate.Visibility = version == null ? Visibility.Collapsed : Visibility.Visible;
                    btnUpdate.ToolTip = version == null
                        ? null
                        : "Обновление " + version + " скачано. Поставится само при выходе из приложения или при следующем запуске. Нажмите, чтобы установить сейчас.";
                    // The tray balloon tells of a ready update too.
                    if (version != null)
                        _tray?.Notify("Личный кабинет — обновление", "Обновление " + version + " скачано. Поставится само при выходе из приложения или при следующем запуске.");
                });
            }
            catch { }
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Reads the version at click time; if it has become null meanwhile, the click does
            // nothing.
            var v = Updater.ReadyVersion;
            if (v == null) return;
            var r = MessageBox.Show(this,
                "Установить обновление " + v + " сейчас?\n\n" +
                "Приложение закроется примерно на полминуты и откроется само. Если идёт ваш эфир — он прервётся.\n\n" +
                "Windows спросит права администратора.",
                "Личный кабинет — обновление", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            // The returned task is not awaited; the dialog text warns that the app closes and
            // restarts during the install.
            if (r == MessageBoxResult.Yes) Updater.InstallReadyNowAsync();
        }

        // ---------- WebView2 process recovery ----------
        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            var desc = $"kind={e.ProcessFailedKind} reason={e.Reason} exit={e.ExitCode} desc={e.ProcessDescription}";
            Logger.Warn("WebView2 ProcessFailed: " + desc);
            Logger.SendTelemetry("error", "WebView2 ProcessFailed: " + desc, null);
            // A browser process exit takes the whole CoreWebView2 with it, so the control must be
            // rebuilt; a renderer exit or hang only needs a reload. Other failure kinds are only
            // logged and reported.
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    ScheduleRecovery(recreate: true);
                    break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    ScheduleRecovery(recreate: false);
                    break;
            }
        }

        private void ScheduleRecovery(bool recreate)
        {
            // While a recovery is waiting, further failures are ignored, so a burst of failure
            // events leads to one recovery.
            if (_recoveryPending) return;
            _recoveryPending = true;

            var now = DateTime.UtcNow;
            // Entries older than two minutes are dropped before the current one is added, so the
            // count includes this recovery: the third recovery within two minutes waits 30 seconds
            // instead of 2.
            _recoveries.RemoveAll(t => now - t > TimeSpan.FromMinutes(2));
            _recoveries.Add(now);
            // Если уже было 3 рекавери за 2 минуты — ждём дольше (защита от спирали)
            int delay = _recoveries.Count >= 3 ? 30_000 : 2_000;

            tbStatus.Text = "// сбой отображения · восстанавливаем...";

            // The delay runs on a timer thread; the recovery itself is queued on the dispatcher
            // because it touches controls.
            _ = Task.Delay(delay).ContinueWith(_ => Dispatcher.InvokeAsync(() =>
            {
                // The pending flag is cleared before recovering, so a failure during the rebuild
                // can schedule the next attempt.
                _recoveryPending = false;
                try
                {
                    // A reload needs a ready CoreWebView2; without one, even a renderer failure
                    // falls back to a full rebuild.
                    if (recreate) RecreateWebView();
                    else if (_webViewReady) webView.CoreWebView2.Reload();
                    else RecreateWebView();
                }
                catch (Exception ex) { Logger.Warn("Recovery: " + ex.Message); }
            }));
        }

        private void RecreateWebView()
        {
            Logger.Info("Recreating WebView2");
            // The page address is read before the control is torn down, so the new control returns
            // to that page or to the start page.
            var resumeUrl = GetCurrentAppUrlOrDefault();
            _webViewReady = false;
            // A page fullscreen element vanishes with the old control, so its fullscreen request
            // is dropped here; the window stays in fullscreen only if F11 also asked for it.
            if (_fsByPage)
            {
                _fsByPage = false;
                if (!_fsByKey) ExitFullscreen();
            }

            // The replacement goes into the same Panel at the same index, so the layout order is
            // kept; the cast throws if the parent is not a Panel.
            var parent = (Panel)webView.Parent;
            var idx = parent.Children.IndexOf(webView);
            parent.Children.Remove(webView);
            try { webView.Dispose(); } catch { }

            var fresh = new Microsoft.Web.WebView2.Wpf.WebView2();
            // Row 1 is set on the new control in code because the old control's grid row setting
            // is lost with it.
            Grid.SetRow(fresh, 1);
            parent.Children.Insert(Math.Max(0, idx), fresh);
            // The field is reassigned, so every later use of webView refers to the new control.
            webView = fresh;

            InitWebView(resumeUrl);
        }

        /// <summary>
        /// A fresh options object is made for each environment creation; the browser argument lets
        /// media autoplay without a user gesture.
        /// </summary>
        private static CoreWebView2EnvironmentOptions MakeEnvOptions() => new()
        {
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
        };

        private static async Task<CoreWebView2Environment> CreateWebView2EnvironmentWithFallback(string userDataDir)
        {
            try
            {
                // A null folder lets WebView2 find the installed runtime itself; only a missing
                // runtime leads to the folder probing below.
                return await CoreWebView2Environment.CreateAsync(null, userDataDir, MakeEnvOptions());
            }
            catch (WebView2RuntimeNotFoundException nf)
            {
                Logger.Info("CreateAsync(null) failed (" + nf.Message + ") — trying explicit fallback paths");
                foreach (var folder in FallbackBrowserExecutableFolders)
                {
                    string? resolved = null;
                    if (File.Exists(Path.Combine(folder, "msedgewebview2.exe"))) resolved = folder;
                    else if (Directory.Exists(folder))
                    {
                        // When the exe is not directly in the folder, the subfolders are sorted by
                        // name in descending order and the first one holding the exe is used.
                        resolved = Directory.GetDirectories(folder)
                            .OrderByDescending(d => d).FirstOrDefault(d =>
                                File.Exists(Path.Combine(d, "msedgewebview2.exe")));
                    }
                    // A folder that is missing, or has no exe in it or its subfolders, is skipped
                    // without trying to create an environment.
                    if (resolved == null) continue;
                    try
                    {
                        Logger.Info("Trying WebView2 browserExecutableFolder: " + resolved);
                        return await CoreWebView2Environment.CreateAsync(resolved, userDataDir, MakeEnvOptions());
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Fallback path " + resolved + " failed: " + e.Message);
                    }
                }
                // If every folder fails, the original runtime-not-found exception is rethrown,
                // which InitWebView shows as the missing-runtime case on first start.
                throw;
            }
        }

        private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                var u = new Uri(e.Uri);
                // Default leaves the decision to WebView2's normal handling, for example its
                // permission prompt; other hosts are refused outright.
                if (IsAllowedHost(u.Host)) e.State = CoreWebView2PermissionState.Default;
                else e.State = CoreWebView2PermissionState.Deny; // чужой хост — отказ
            }
            catch { e.State = CoreWebView2PermissionState.Deny; }
        }

        /// <summary>
        /// Exact host match ignoring case; subdomains not in the list, such as any other prefix of
        /// an allowed host, do not match.
        /// </summary>
        private static bool IsAllowedHost(string host)
        {
            foreach (var h in AllowedHosts)
                if (string.Equals(host, h, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// HTTPS on an allowed host stays in the control. Plain HTTP on an allowed host is
        /// cancelled and not opened anywhere, other HTTP or HTTPS addresses are cancelled and
        /// opened in the default browser, and every other scheme is cancelled.
        /// </summary>
        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            bool allowed = false;
            try
            {
                var u = new Uri(e.Uri);
                if ((u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && IsAllowedHost(u.Host))
                    allowed = u.Scheme == Uri.UriSchemeHttps;
                else if (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                {
                    e.Cancel = true;
                    Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true });
                }
                else e.Cancel = true;
            }
            catch { e.Cancel = true; }

            // The remaining path, plain HTTP on an allowed host, ends here with allowed false and
            // no cancel yet, so it is cancelled too.
            if (!allowed && !e.Cancel) e.Cancel = true;
            // Dispatcher.Invoke waits until the status line is set, so the text changes before
            // navigation goes on.
            Dispatcher.Invoke(() => tbStatus.Text = e.Cancel ? "// ссылка отклонена" : "// загрузка...");
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
                Logger.Warn($"Navigation failed · status={e.HttpStatusCode} err={e.WebErrorStatus}");
            Dispatcher.Invoke(() =>
            {
                // The flag is set on the UI thread, where NetBanner reads it through its delegate.
                _navFailed = !e.IsSuccess;
                // Success returns the status line to the app address in the normal brush; failure
                // shows the reconnect text in the error brush.
                SetStatus(e.IsSuccess ? StatusNormal : "// нет соединения · восстанавливаем...", !e.IsSuccess);
            });
        }

        /// <summary>
        /// Status text for the normal state, built from AppUrl.
        /// </summary>
        private static string StatusNormal => "// " + AppUrl;

        private void SetStatus(string text, bool error)
        {
            tbStatus.Text = text;
            // A new brush is made on each call; the error flag only chooses between two fixed
            // colours.
            tbStatus.Foreground = error
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x39, 0x46))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4A, 0x50, 0x68));
        }

        /// <summary>
        /// Used by NetBanner to run an action on the UI thread after a delay in milliseconds; a
        /// dispatcher that is already shut down is ignored.
        /// </summary>
        private void AfterOnUi(int ms, Action act)
        {
            _ = Task.Delay(ms).ContinueWith(_ =>
            {
                try { Dispatcher.InvokeAsync(act); } catch { }
            });
        }

        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                var u = new Uri(e.Request.Uri);
                // The filters also match OldUrl, but only allowed hosts get the headers added.
                if (!IsAllowedHost(u.Host)) return;
                var kind = e.ResourceContext;
                // Documents, stylesheets and scripts are requested with no-cache, so the cache
                // must check with the server and a new site version shows without clearing the
                // cache.
                if (kind == CoreWebView2WebResourceContext.Document ||
                    kind == CoreWebView2WebResourceContext.Stylesheet ||
                    kind == CoreWebView2WebResourceContext.Script)
                {
                    e.Request.Headers.SetHeader("Cache-Control", "no-cache");
                    e.Request.Headers.SetHeader("Pragma", "no-cache");
                }
            }
            catch { }
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            // The network event arrives on a system thread, so the call is passed to the
            // dispatcher before NetBanner touches the UI.
            try { Dispatcher.InvokeAsync(() => _net.OnAvailabilityChanged(e.IsAvailable)); } catch { }
        }

        private string GetCurrentAppUrlOrDefault()
        {
            try
            {
                // Source can hold a page outside the allow-list, for example after a failed
                // navigation; only an HTTPS allowed page is resumed, and anything else gives the
                // start page.
                var cur = webView.Source;
                if (cur != null && cur.Scheme == Uri.UriSchemeHttps && IsAllowedHost(cur.Host))
                    return cur.ToString();
            }
            catch { }
            return AppUrl + StartPath;
        }

        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the event handled stops WebView2 from opening a popup window of its own.
            e.Handled = true;
            if (!_webViewReady) return;
            try
            {
                var u = new Uri(e.Uri);
                // Allowed HTTPS links open in the main control; other HTTP or HTTPS links go to
                // the default browser; any other scheme is dropped.
                if (u.Scheme == Uri.UriSchemeHttps && IsAllowedHost(u.Host))
                    webView.CoreWebView2.Navigate(e.Uri);
                else if (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                    Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true });
            }
            catch { }
        }

        // ---------- Hotkeys & title bar ----------
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case Key.F5:
                    // Reload is only possible once CoreWebView2 exists.
                    if (_webViewReady) webView.CoreWebView2.Reload();
                    break;
                case Key.F11:
                    ToggleKeyFullscreen();
                    break;
            }
        }

        private void Titlebar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // The title bar is drawn by the app, so a double click toggles maximise and a single
            // press drags the window; other buttons are ignored.
            if (e.ClickCount == 2) ToggleMaximize();
            else DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void ToggleMaximize() =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        // ---------- Fullscreen(F11 / video) ----------
        private void ToggleKeyFullscreen()
        {
            // When leaving fullscreen by key, a page fullscreen element is also closed through
            // script, so the page's video does not stay in fullscreen inside a normal window.
            if (_fs)
            {
                _fsByKey = false;
                if (_fsByPage && _webViewReady)
                    _ = webView.CoreWebView2.ExecuteScriptAsync(
                        "document.fullscreenElement && document.exitFullscreen()");
                _fsByPage = false;
                ExitFullscreen();
            }
            else { _fsByKey = true; EnterFullscreen(); }
        }

        private void OnContainsFullScreenElementChanged(object? sender, object e)
        {
            // This event can still arrive from an old control while it is being rebuilt, so it is
            // ignored until the new one is ready.
            if (!_webViewReady) return;
            if (webView.CoreWebView2.ContainsFullScreenElement)
            {
                _fsByPage = true;
                EnterFullscreen();
            }
            else
            {
                _fsByPage = false;
                // When the page leaves fullscreen, the window stays in fullscreen if F11 also
                // asked for it.
                if (!_fsByKey) ExitFullscreen();
            }
        }

        private void EnterFullscreen()
        {
            // Fullscreen can be requested by both the key and the page, so a second request does
            // nothing and keeps the first saved state.
            if (_fs) return;
            _fs = true;
            // A minimized window is saved as Normal, so leaving fullscreen never minimizes the
            // window.
            _preFsState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;

            titleBar.Visibility = Visibility.Collapsed;
            resizeGrip.Visibility = Visibility.Collapsed;
            // The title bar and resize grip are hidden and WindowFit gets its Fullscreen flag
            // before the size changes, so the next fit sees the fullscreen setting.
            if (_fit != null) _fit.Fullscreen = true;

            // If the window is already maximized, changing the state would raise no event, so
            // FitNow is called directly; otherwise maximizing is used.
            if (WindowState == WindowState.Maximized)
                _fit?.FitNow();
            else
                WindowState = WindowState.Maximized;
        }

        private void ExitFullscreen()
        {
            // Repeated exit calls from the key and the page are ignored after the first one.
            if (!_fs) return;
            _fs = false;
            titleBar.Visibility = Visibility.Visible;
            resizeGrip.Visibility = Visibility.Visible;
            if (_fit != null) _fit.Fullscreen = false;

            // The saved state is restored and FitNow is called again, so the window regains its
            // chrome and size even when the state does not change.
            WindowState = _preFsState;
            _fit?.FitNow();
        }

        public void BringToFront()
        {
            // A minimized or hidden window is first restored through the tray icon.
            if (WindowState == WindowState.Minimized || !IsVisible) _tray?.Restore();
            Activate();
            // Setting Topmost on and straight off again brings the window above other windows
            // without keeping it on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void UpdateMaxRestoreIcon()
        {
            // StateChanged can fire before the button exists, so the update is skipped then; the
            // button's content is expected to be a TextBlock.
            if (btnMaxRestore == null) return;
            ((TextBlock)btnMaxRestore.Content).Text = WindowState == WindowState.Maximized ? "❐" : "□";
        }

        // ---------- Window bounds persistence ----------
        private static string BoundsFile => Path.Combine(UserDataDir(), "window.cfg");

        /// <summary>
        /// The file holds left, top, width, height and window state separated by commas, in
        /// invariant culture; any part that is missing or unreadable leaves the size and position
        /// set in XAML.
        /// </summary>
        private void RestoreWindowBounds()
        {
            try
            {
                if (!File.Exists(BoundsFile)) return;
                var parts = File.ReadAllText(BoundsFile).Split(',');
                if (parts.Length < 5) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out var left)) return;
                if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out var top)) return;
                if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out var w)) return;
                if (!double.TryParse(parts[3], System.Globalization.NumberStyles.Float, inv, out var h)) return;
                // Sizes below 320 by 240 or above 16384 are taken as a broken file and ignored.
                if (w < 320 || w > 16384 || h < 240 || h > 16384) return;
                var vl = SystemParameters.VirtualScreenLeft;
                var vt = SystemParameters.VirtualScreenTop;
                var vr = vl + SystemParameters.VirtualScreenWidth;
                var vb = vt + SystemParameters.VirtualScreenHeight;
                // Позицию восстанавливаем, только если заголовок окна хотя бы частично виден на экране.
                if (left + w - 120 > vl && left + 120 < vr && top + 8 > vt && top + 32 < vb)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left;
                    Top = top;
                }
                // The size is capped at the virtual screen, so a file saved on a larger monitor
                // setup still fits.
                Width = Math.Min(w, SystemParameters.VirtualScreenWidth);
                Height = Math.Min(h, SystemParameters.VirtualScreenHeight);

                // Only the word Maximized is acted on, so a saved Minimized or Normal opens in the
                // normal state.
                if (parts[4].Trim() == nameof(WindowState.Maximized))
                    WindowState = WindowState.Maximized;
            }
            catch (Exception) { /* битый файл — окно откроется по разметке XAML */ }
        }

        private void SaveWindowBounds()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BoundsFile)!);
                // RestoreBounds holds the normal-size bounds even while the window is maximized,
                // so a maximized window saves its normal size together with the word Maximized.
                var r = RestoreBounds;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                File.WriteAllText(BoundsFile,
                    string.Format(inv, "{0},{1},{2},{3},{4}", r.Left, r.Top, r.Width, r.Height, WindowState));
            }
            catch (Exception) { /* закрытие окна не должно упираться в запись файла */ }
        }

        /// <summary>
        /// Closing is not cancelled here; the bounds are saved first, then the static network event
        /// and the updater event are unhooked so they no longer reach this window, and the tray
        /// icon is disposed.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            SaveWindowBounds();
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            Updater.ReadyChanged -= OnUpdateReady;
            try { _tray?.Dispose(); } catch { }
            _tray = null;
        }

        private void ShowWebView2MissingMessage()
        {
            var r = MessageBox.Show(
                "Требуется Microsoft Edge WebView2 Runtime.\n\n" +
                "Проще всего — запустить установщик приложения ещё раз: он поставит WebView2 сам.\n\n" +
                "Открыть страницу загрузки WebView2?",
                "Личный кабинет — установите WebView2",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // The page opens in the default browser; if that fails, the address is copied to the
            // clipboard and shown in a message instead.
            if (r == MessageBoxResult.Yes)
            {
                var url = "https://developer.microsoft.com/ru-ru/microsoft-edge/webview2/";
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception e)
                {
                    Logger.Warn("Open WebView2 page failed: " + e.Message);
                    try { Clipboard.SetText(url); } catch { }
                    MessageBox.Show(
                        "Не удалось открыть браузер. Адрес скопирован в буфер обмена:\n\n" + url,
                        "Личный кабинет", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }
}

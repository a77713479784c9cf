/*
 * Wraps a forum portal in a WebView2 control behind a local sign-in flow. The first sign-in uses
 * email, password and an emailed code through ApiClient. Later starts unlock the stored session
 * with a 4–6 digit PIN or, if available, Windows user consent verification. Show switches the
 * visible layers and records the screen in _screen, which AuthButton_Click and PollPushesAsync
 * read to decide what to do. OpenPortalAsync prepares the web control once, copies the stored
 * cookies into it, navigates and starts the push timer. The navigation handlers and injected
 * scripts keep browsing on portal HTTPS pages, and a site logout or sign-in attempt ends in
 * BeginLogout.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using RalreTro.Services;
using Windows.Security.Credentials.UI;

namespace RalreTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the persisted session data. The same instance is passed to ApiClient, and this class
    /// reads and writes it through Load, Save and Clear.
    /// </summary>
    private readonly SessionStore _store = new();
    private readonly ApiClient _api;
    /// <summary>
    /// Base portal URL from appsettings.json. It is the fallback start page, the Back target when
    /// there is no history, and the base of the messenger link.
    /// </summary>
    private readonly string _portal;
    /// <summary>
    /// The current screen, set only by Show. It routes Enter and button clicks, and it gates push
    /// polling.
    /// </summary>
    private AppScreen _screen;
    /// <summary>
    /// Set only at the end of EnsureWebAsync. Handlers check it before touching
    /// Portal.CoreWebView2, which is null until the control is initialized.
    /// </summary>
    private bool _webReady;
    private bool _helloAvailable;
    /// <summary>
    /// Guards BeginLogout against re-entry, because a logout can arrive from the button, a
    /// navigation and a web message at about the same time.
    /// </summary>
    private bool _logoutRunning;
    private readonly System.Windows.Threading.DispatcherTimer _pushTimer;
    /// <summary>
    /// Checked in SavePin only after the format and confirmation checks pass. Ordinal comparison is
    /// enough because a PIN holds only digits.
    /// </summary>
    private static readonly HashSet<string> WeakPins = new(StringComparer.Ordinal)
    {
        "0000", "1111", "2222", "3333", "4444", "5555", "6666", "7777", "8888", "9999",
        "1234", "4321", "1122", "1212", "000000", "123456", "654321"
    };

    /// <summary>
    /// Hides the matched login button and links once, then again on every later DOM change. The
    /// data attribute on the root element stops a repeated run in the same document from adding a
    /// second MutationObserver, which matters because the script is injected at document creation,
    /// after each frame navigation and after each top-level navigation.
    /// </summary>
    private const string HideTelegramScript = """
        (function(){
          function hide(){
            var nodes=document.querySelectorAll('.tgbot-login-btn,a[href*="go_login.php"]');
            for(var i=0;i<nodes.length;i++){
              nodes[i].style.setProperty('display','none','important');
              nodes[i].hidden=true;
            }
          }
          function boot(){
            hide();
            var root=document.documentElement;
            if(!root||root.getAttribute('data-rus-hide-tg')==='1') return;
            root.setAttribute('data-rus-hide-tg','1');
            new MutationObserver(hide).observe(root,{childList:true,subtree:true,attributes:true,attributeFilter:['class','style','href']});
          }
          if(document.readyState==='loading') document.addEventListener('DOMContentLoaded',boot);
          boot();
        })();
        """;

    public MainWindow()
    {
        InitializeComponent();
        // Config must be read before ApiClient is built. If appsettings.json or PortalUrl is
        // missing, an exception is thrown and the window is never created.
        var config = LoadConfig();
        _portal = config.Portal;
        _api = new ApiClient(_store, config.Portal, config.Key);
        // Loaded here so that OnLoaded can pick the first screen from HasSession and HasPin.
        _store.Load();

        // Created stopped. Only OpenPortalAsync starts it, and only BeginLogout stops it.
        _pushTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
        // Timer ticks pass popup=true so a new push can open the message screen. The first poll in
        // OpenPortalAsync passes false.
        _pushTimer.Tick += async (_, _) => await PollPushesAsync(true);

        Loaded += OnLoaded;
        // Enter goes through the same handler as the button, which acts on whichever screen
        // _screen names.
        UnlockBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) AuthButton_Click(this, new RoutedEventArgs()); };
        PasswordBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) AuthButton_Click(this, new RoutedEventArgs()); };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Availability is fetched before the first Show, because Show uses _helloAvailable to
        // decide whether the consent controls appear.
        _helloAvailable = await HelloAvailableAsync();
        // With no session, the login screen opens. A session without a PIN goes to PIN setup, and
        // a session with a PIN goes to unlock. Startup never opens the portal directly.
        if (!_store.Data.HasSession) Show(AppScreen.Login);
        else if (!_store.Data.HasPin) Show(AppScreen.PinSetup);
        else Show(AppScreen.PinUnlock);
    }

    private void Show(AppScreen screen)
    {
        _screen = screen;
        // The four auth screens share one layer, and their panels are switched individually just
        // below.
        AuthLayer.Visibility = screen is AppScreen.Login or AppScreen.Otp or AppScreen.PinSetup or AppScreen.PinUnlock
            ? Visibility.Visible : Visibility.Collapsed;
        PortalLayer.Visibility = screen == AppScreen.Portal ? Visibility.Visible : Visibility.Collapsed;
        ListLayer.Visibility = screen is AppScreen.Journal or AppScreen.Keys ? Visibility.Visible : Visibility.Collapsed;
        MessageLayer.Visibility = screen == AppScreen.Message ? Visibility.Visible : Visibility.Collapsed;

        LoginPanel.Visibility = screen == AppScreen.Login ? Visibility.Visible : Visibility.Collapsed;
        OtpPanel.Visibility = screen == AppScreen.Otp ? Visibility.Visible : Visibility.Collapsed;
        PinSetupPanel.Visibility = screen == AppScreen.PinSetup ? Visibility.Visible : Visibility.Collapsed;
        PinUnlockPanel.Visibility = screen == AppScreen.PinUnlock ? Visibility.Visible : Visibility.Collapsed;
        LogoutFromPin.Visibility = screen is AppScreen.PinSetup or AppScreen.PinUnlock ? Visibility.Visible : Visibility.Collapsed;

        // The consent checkbox is offered only during PIN setup. The consent button needs
        // availability, the stored opt-in and the unlock screen.
        HelloCheck.Visibility = _helloAvailable && screen == AppScreen.PinSetup
            ? Visibility.Visible : Visibility.Collapsed;
        HelloButton.Visibility = _helloAvailable && _store.Data.HelloEnabled && screen == AppScreen.PinUnlock
            ? Visibility.Visible : Visibility.Collapsed;
        // Re-evaluated on every Show, so the keys button follows IsAdmin as soon as the stored
        // data changes.
        KeysButton.Visibility = _store.Data.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Any earlier error text is cleared on every switch, so an error must be set after Show to
        // stay visible.
        AuthError.Text = "";

        // The Portal, Journal, Keys and Message screens leave the auth texts as they were.
        switch (screen)
        {
            case AppScreen.Login:
                AuthTitle.Text = "Вход";
                AuthHint.Text = "Пароль уходит только по HTTPS и на компьютере не хранится.";
                AuthButton.Content = "Войти";
                break;
            case AppScreen.Otp:
                AuthTitle.Text = "Код из письма";
                AuthHint.Text = "Введите код, который сайт отправил на почту.";
                AuthButton.Content = "Подтвердить";
                break;
            case AppScreen.PinSetup:
                AuthTitle.Text = "Задайте PIN";
                AuthHint.Text = "4–6 цифр. Пароль сайта больше не спрашиваем.";
                AuthButton.Content = "Сохранить PIN";
                break;
            case AppScreen.PinUnlock:
                AuthTitle.Text = "PIN";
                // Shows the stored member name when there is one, otherwise a generic prompt.
                AuthHint.Text = string.IsNullOrWhiteSpace(_store.Data.MemberName)
                    ? "Введите PIN этого компьютера."
                    : _store.Data.MemberName;
                AuthButton.Content = "Открыть";
                break;
        }
    }

    private async void AuthButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button is disabled while a request runs to stop double submits. The finally
            // block re-enables it even after an exception, whose message goes to AuthError.
            AuthButton.IsEnabled = false;
            AuthError.Text = "";
            switch (_screen)
            {
                case AppScreen.Login:
                    await _api.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
                    // Reached only if LoginAsync did not throw.
                    Show(AppScreen.Otp);
                    break;
                case AppScreen.Otp:
                    await _api.VerifyAsync(OtpBox.Text.Trim());
                    // A stored PIN sends the user straight to the portal after the code check;
                    // without one, PIN setup comes first. The next line tests _screen because Show
                    // has just set it.
                    Show(_store.Data.HasPin ? AppScreen.Portal : AppScreen.PinSetup);
                    if (_screen == AppScreen.Portal) await OpenPortalAsync();
                    break;
                case AppScreen.PinSetup:
                    SavePin();
                    break;
                case AppScreen.PinUnlock:
                    UnlockPin();
                    break;
            }
        }
        catch (Exception ex)
        {
            AuthError.Text = ex.Message;
        }
        finally
        {
            AuthButton.IsEnabled = true;
        }
    }

    private void SavePin()
    {
        var pin = PinBox.Password;
        var confirm = PinConfirmBox.Password;
        // The checks run as format, then match, then weak list, and the first failure returns
        // without saving. For example, "12a4" fails the format check, and "1234" with a matching
        // confirmation fails the weak list.
        if (pin.Length is < 4 or > 6 || pin.Any(c => !char.IsDigit(c)))
        {
            AuthError.Text = "PIN — 4–6 цифр";
            return;
        }
        if (pin != confirm)
        {
            AuthError.Text = "PIN не совпадает";
            return;
        }
        if (WeakPins.Contains(pin))
        {
            AuthError.Text = "Слишком простой PIN";
            return;
        }
        // Only the hash is stored. The opt-in is taken from the checkbox, and the failure counter
        // restarts.
        _store.Data.PinHash = PinHasher.Hash(pin);
        _store.Data.HelloEnabled = HelloCheck.IsChecked == true;
        _store.Data.PinFailCount = 0;
        _store.Save();
        // Not awaited, so AuthButton_Click's finally runs while the portal is still opening.
        _ = OpenPortalAsync();
    }

    private void UnlockPin()
    {
        // Lock times are Unix milliseconds.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (now < _store.Data.PinLockUntil)
        {
            // Whole seconds are rounded down with a floor of 1. For example, 2500 ms left shows 2
            // s, and 400 ms left shows 1 s.
            var seconds = Math.Max(1, (_store.Data.PinLockUntil - now) / 1000);
            AuthError.Text = $"Подождите {seconds} с";
            return;
        }
        // A missing hash counts as a failed attempt, just like a wrong PIN.
        if (_store.Data.PinHash == null || !PinHasher.Verify(UnlockBox.Password, _store.Data.PinHash))
        {
            _store.Data.PinFailCount++;
            // The fifth failure sets a lock 300000 ms ahead and resets the counter, so five more
            // tries follow the pause. The count runs 4 → 5 → lock, then 0.
            if (_store.Data.PinFailCount >= 5)
            {
                _store.Data.PinLockUntil = now + 5 * 60000;
                _store.Data.PinFailCount = 0;
                AuthError.Text = "5 ошибок. Пауза 5 мин";
            }
            else AuthError.Text = $"Неверный PIN ({_store.Data.PinFailCount}/5)";
            // Saved so the count and the lock survive a restart.
            _store.Save();
            return;
        }
        _store.Data.PinFailCount = 0;
        _store.Save();
        _ = OpenPortalAsync();
    }

    private async void HelloButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only a Verified result opens the portal. Any other result leaves the screen
            // unchanged with no message.
            var result = await UserConsentVerifier.RequestVerificationAsync("Открыть RalreTro");
            if (result == UserConsentVerificationResult.Verified)
            {
                _store.Data.PinFailCount = 0;
                _store.Save();
                await OpenPortalAsync();
            }
        }
        catch (Exception ex)
        {
            AuthError.Text = ex.Message;
        }
    }

    private async Task OpenPortalAsync()
    {
        // The portal layer is shown before the web control exists, so the layer is visible while
        // initialization runs.
        Show(AppScreen.Portal);
        try
        {
            await EnsureWebAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Не удалось открыть окно сайта. Нужен компонент Microsoft Edge WebView2.\n\n" + ex.Message,
                "RalreTro", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returns before cookies, navigation and the push timer, leaving an empty portal
            // screen.
            return;
        }

        // Cookies are set before the first navigation so that the first request carries the stored
        // session.
        await ApplyCookiesAsync();
        string? target = null;
        try
        {
            // RefreshAsync's result is used as the start page. A failure or a null result falls
            // back to _portal.
            target = await _api.RefreshAsync();
        }
        catch { }
        Portal.CoreWebView2.Navigate(target ?? _portal);
        _pushTimer.Start();
        // The first poll runs without a popup; with an empty seen list, it only records the
        // current ids.
        await PollPushesAsync(false);
    }

    private async Task EnsureWebAsync()
    {
        // _webReady is set only at the very end, so a failure partway through leaves it false and
        // the next call runs initialization again.
        if (_webReady) return;
        // The browser profile lives in a per-user folder under local application data.
        var data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalreTro", "WebView2");
        Directory.CreateDirectory(data);
        // A null browser folder makes WebView2 use the installed runtime.
        var env = await CoreWebView2Environment.CreateAsync(null, data);
        await Portal.EnsureCoreWebView2Async(env);

        var core = Portal.CoreWebView2;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsWebMessageEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(HideTelegramScript);
        // Each frame gets the hide script after its own navigations. Errors are ignored because
        // the frame may already be gone.
        core.FrameCreated += (_, args) => args.Frame.NavigationCompleted += async (_, _) =>
        {
            try { await args.Frame.ExecuteScriptAsync(HideTelegramScript); }
            catch { }
        };
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.WebMessageReceived += (_, args) =>
        {
            // A message that is not a string makes TryGetWebMessageAsString throw, and such
            // messages are ignored.
            string kind; try { kind = args.TryGetWebMessageAsString(); } catch { return; }
            // These two values come from the listeners injected in OnNavigationCompleted. Both end
            // the local session.
            if (kind is "site-logout" or "site-login") BeginLogout();
        };
        core.NewWindowRequested += (_, args) =>
        {
            // A popup never opens a window. A URL that UrlGuard accepts loads in this view, and
            // any other URL is dropped.
            args.Handled = true;
            var url = UrlGuard.TrustedPortalUrl(args.Uri);
            if (url != null) core.Navigate(url);
        };
        core.DownloadStarting += (_, args) =>
        {
            // A download whose URL UrlGuard does not map to the portal is cancelled.
            if (UrlGuard.TrustedPortalUrl(args.DownloadOperation.Uri) == null)
                args.Cancel = true;
        };
        _webReady = true;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The checks run in this order: logout URL, parse, blocked schemes, about pages, portal
        // HTTPS pages, then everything else. A logout URL is cancelled and turned into a local
        // logout.
        if (UrlGuard.IsLogoutUrl(e.Uri))
        {
            e.Cancel = true;
            BeginLogout();
            return;
        }
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }
        var scheme = uri.Scheme.ToLowerInvariant();
        // For example, a data: or javascript: URL is cancelled outright.
        if (scheme is "javascript" or "file" or "data") { e.Cancel = true; return; }
        if (scheme == "about") return;
        if (scheme == "https" && UrlGuard.IsPortalHost(uri.Host))
        {
            if (UrlGuard.IsAdminPanel(e.Uri))
            {
                e.Cancel = true;
                // Falls back to a fixed address when UrlGuard rejects _portal.
                var home = UrlGuard.TrustedPortalUrl(_portal) ?? "https://ralretro.example/";
                // Queued on the dispatcher so the new navigation starts after this handler returns
                // and the cancellation has taken effect.
                Dispatcher.BeginInvoke(() =>
                {
                    if (_webReady) Portal.CoreWebView2.Navigate(home);
                });
            }
            return;
        }
        // Every non-portal URL is cancelled. Plain HTTP and other schemes are dropped silently,
        // and HTTPS opens in the default browser, with any launch error ignored.
        e.Cancel = true;
        if (scheme != "https") return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch { }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Nothing is injected while the admin panel page is loaded.
        if (UrlGuard.IsAdminPanel(Portal.Source?.ToString())) return;
        await Portal.CoreWebView2.ExecuteScriptAsync(HideTelegramScript);
        // Blocks the install prompt and adds the hiding style once, keyed by its element id. The
        // window flag binds the click and submit listeners once per page. Clicks on logout links
        // or buttons, matched by href or text but not admin hrefs, are stopped in the capture
        // phase and reported as "site-logout". A submitted form counts as sign-in when it has
        // exactly one password field, no password-change markers and a login keyword or an email
        // or auth input. A form containing new_password is therefore not treated as sign-in.
        await Portal.CoreWebView2.ExecuteScriptAsync(
            """
            (function(){
              try{window.addEventListener('beforeinstallprompt',function(ev){ev.preventDefault();});}catch(x){}
              if(!document.getElementById('ralretro-hide-pwa')){
                var s=document.createElement('style');
                s.id='ralretro-hide-pwa';
                s.textContent='i-pwa-install,#ipsPwaInstall,.iPwaInstall,[class*="PwaBanner"],.tgbot-login-btn,a[href*="telegrambot/interface/go_login.php"]{display:none!important}';
                (document.head||document.documentElement).appendChild(s);
              }
              if(window.__ralretroAuthBound) return;
              window.__ralretroAuthBound=true;
              function tell(kind){
                try{ if(window.chrome&&window.chrome.webview) window.chrome.webview.postMessage(kind); }catch(x){}
              }
              function isSignIn(form){
                if(!form||!form.querySelectorAll) return false;
                var pw=form.querySelectorAll('input[type="password"]');
                if(pw.length!==1) return false;
                var blob=((form.getAttribute('action')||'')+' '+(form.id||'')+' '+(form.className||'')+' '+(form.innerHTML||'')).toLowerCase();
                if(/new_password|password_confirm|current_password|changepass/.test(blob)) return false;
                return /login|signin|auth|do=login/.test(blob)||!!form.querySelector('input[name="auth"],input[name="email"],input[type="email"]');
              }
              document.addEventListener('click',function(e){
                var a=e.target&&e.target.closest?e.target.closest('a,button'):null;
                if(!a) return;
                var href=(a.getAttribute('href')||'')+(a.getAttribute('data-ipsmenuvalue')||'');
                if(/\/admin(\/|\?|$)/i.test(href)) return;
                var txt=(a.textContent||'').replace(/\s+/g,' ').trim().toLowerCase();
                if(/do=logout/i.test(href)||/\/logout/i.test(href)||txt==='выйти'||txt.indexOf('выйти')===0||txt==='выход'||txt==='sign out'||txt==='log out'){
                  e.preventDefault();
                  e.stopPropagation();
                  tell('site-logout');
                }
              },true);
              document.addEventListener('submit',function(e){
                var form=e.target;
                if(!form||form.nodeName!=='FORM') return;
                var blob=((form.getAttribute('action')||'')+' '+(form.innerText||'')).toLowerCase();
                if(/do=logout|\/logout/.test(blob)){
                  e.preventDefault();
                  e.stopPropagation();
                  tell('site-logout');
                  return;
                }
                if(isSignIn(form)){
                  e.preventDefault();
                  e.stopPropagation();
                  tell('site-login');
                }
              },true);
            })();
            """);
    }

    private async Task ApplyCookiesAsync()
    {
        var manager = Portal.CoreWebView2.CookieManager;
        // UrlGuard.CookieAllowed filters first, then admin-session names are skipped. Names are
        // compared in lower case, so "IPSSessionAdmin_x" is skipped too.
        foreach (var cookie in _store.Data.Cookies.Where(UrlGuard.CookieAllowed))
        {
            var name = cookie.Name.ToLowerInvariant();
            if (name.Contains("ipssessionadmin") || name == "rusmobile_acp") continue;
            // The leading dot is stripped, so ".host" becomes "host". An empty path becomes "/",
            // and every cookie is marked Secure.
            var domain = cookie.Domain.Trim().TrimStart('.');
            var wv = manager.CreateCookie(cookie.Name, cookie.Value, domain,
                string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path);
            wv.IsSecure = true;
            manager.AddOrUpdateCookie(wv);
        }
        await Task.CompletedTask;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (!_webReady) return;
        // With no history, Back reloads the portal home page.
        if (Portal.CoreWebView2.CanGoBack) Portal.CoreWebView2.GoBack();
        else Portal.CoreWebView2.Navigate(_portal);
    }

    private void Mail_Click(object sender, RoutedEventArgs e)
    {
        if (!_webReady) return;
        Show(AppScreen.Portal);
        // The trailing slash is trimmed so the joined URL has exactly one slash before index.php.
        Portal.CoreWebView2.Navigate(_portal.TrimEnd('/') + "/index.php?app=core&module=messaging&controller=messenger");
    }

    private async void Journal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The fetch runs before ShowList, so on failure the list shows only the error text.
            var items = await _api.PushLogAsync();
            // ShowList clears the old rows, and this loop then appends the new ones.
            ShowList("Сообщения", items.Count == 0 ? "Пока нет сообщений." : null);
            foreach (var item in items)
            {
                var title = string.IsNullOrWhiteSpace(item.Title) ? "Сообщение" : item.Title;
                // Created is in Unix seconds. A value of 0 or less gives an empty date.
                var when = item.Created > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(item.Created).LocalDateTime.ToString("dd.MM.yyyy HH:mm")
                    : "";
                var row = new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(14),
                    CornerRadius = new CornerRadius(8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold,
                                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 32, 51)) },
                            new TextBlock { Text = item.Body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) },
                            new TextBlock { Text = when,
                                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 107, 124)),
                                Margin = new Thickness(0, 6, 0, 0) }
                        }
                    }
                };
                // A click opens the message screen with the same title fallback used in the row.
                row.MouseLeftButtonUp += (_, _) =>
                {
                    MessageTitle.Text = title;
                    MessageBody.Text = item.Body;
                    Show(AppScreen.Message);
                };
                ListItems.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            ShowList("Сообщения", ex.Message);
        }
    }

    private async void Keys_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // As with the journal, an error replaces the whole list with its message.
            var keys = await _api.KeysAsync();
            ShowList("Мои API-ключи", keys.Count == 0 ? "Администратор ещё не выдал вам ключи." : null);
            foreach (var item in keys)
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(item.Label) ? "Ключ" : item.Label,
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold
                });
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var copy = new Button
                {
                    Content = "Копировать",
                    Width = 110,
                    Height = 32,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 50, 76)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0)
                };
                copy.Click += (_, _) =>
                {
                    // The label stays "Скопировано" for this row until the list is rebuilt.
                    Clipboard.SetText(item.Key);
                    copy.Content = "Скопировано";
                };
                DockPanel.SetDock(copy, Dock.Right);
                row.Children.Add(copy);
                row.Children.Add(new TextBlock
                {
                    Text = item.Key,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                });
                stack.Children.Add(row);
                ListItems.Children.Add(new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(14),
                    CornerRadius = new CornerRadius(8),
                    Child = stack
                });
            }
        }
        catch (Exception ex)
        {
            ShowList("Мои API-ключи", ex.Message);
        }
    }

    private void ShowList(string title, string? empty)
    {
        ListTitle.Text = title;
        ListItems.Children.Clear();
        ListEmpty.Text = empty ?? "";
        // A null or empty value hides the empty-state text.
        ListEmpty.Visibility = string.IsNullOrEmpty(empty) ? Visibility.Collapsed : Visibility.Visible;
        // The screen is chosen from the title: "Мои API-ключи" contains "API" and maps to Keys,
        // while "Сообщения" maps to Journal.
        Show(title.Contains("API", StringComparison.Ordinal) ? AppScreen.Keys : AppScreen.Journal);
    }

    private void BackToPortal_Click(object sender, RoutedEventArgs e) => Show(AppScreen.Portal);

    private void Logout_Click(object sender, RoutedEventArgs e) => BeginLogout();

    private async void BeginLogout()
    {
        if (_logoutRunning) return;
        // The flag is cleared only at the end, so calls made during the awaited server logout
        // return immediately.
        _logoutRunning = true;
        _pushTimer.Stop();
        EmailBox.Text = "";
        PasswordBox.Password = "";
        OtpBox.Text = "";
        UnlockBox.Password = "";
        // The login screen is shown before the await, so the portal disappears at once.
        Show(AppScreen.Login);
        try
        {
            await _api.LogoutAsync();
        }
        catch { }
        // The store is cleared even when the server logout failed.
        _store.Clear();
        if (_webReady)
        {
            // Without a ready web control there are no web cookies to delete, so this step is
            // skipped.
            Portal.CoreWebView2.CookieManager.DeleteAllCookies();
            Portal.CoreWebView2.Navigate("about:blank");
        }
        _logoutRunning = false;
    }

    private async Task PollPushesAsync(bool popup)
    {
        // Polls only with a session and on a non-auth screen (Portal, Journal, Keys or Message).
        // All errors are swallowed.
        if (!_store.Data.HasSession
            || _screen is AppScreen.Login or AppScreen.Otp or AppScreen.PinSetup or AppScreen.PinUnlock) return;
        try
        {
            var items = await _api.PushLogAsync();
            var known = _store.Data.SeenPushIds.ToHashSet();
            // Ids of 0 or less are never treated as new.
            var fresh = items.Where(i => i.Id > 0 && !known.Contains(i.Id)).ToList();
            // Первый запуск: запоминаем всё без всплывающих окон
            if (known.Count == 0)
            {
                // If the log is empty at this point, the seen list stays empty and the next poll
                // seeds it again.
                _store.Data.SeenPushIds = items.Select(i => i.Id).ToList();
                _store.Save();
                return;
            }
            if (fresh.Count == 0) return;
            // The persisted list keeps growing, and every fresh id is recorded even though only
            // one item is displayed.
            foreach (var id in fresh.Select(i => i.Id)) _store.Data.SeenPushIds.Add(id);
            _store.Save();
            // The first new item in the API's order is the only one displayed; the rest are just
            // marked as seen.
            var latest = fresh[0];
            var title = string.IsNullOrWhiteSpace(latest.Title) ? "RalreTro" : latest.Title;
            // The popup appears only for timer polls while the portal is showing, so it never
            // replaces the journal or keys screens.
            if (popup && _screen == AppScreen.Portal)
            {
                MessageTitle.Text = title;
                MessageBody.Text = latest.Body;
                Show(AppScreen.Message);
            }
        }
        catch { }
    }

    private static async Task<bool> HelloAvailableAsync()
    {
        try
        {
            var result = await UserConsentVerifier.CheckAvailabilityAsync();
            // Any status other than Available, or any exception, hides the consent options.
            return result == UserConsentVerifierAvailability.Available;
        }
        catch
        {
            return false;
        }
    }

    private static (string Portal, string Key) LoadConfig()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The whole file is read and parsed on each call, and the document is disposed after the
        // two values are copied out.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        return (
            root.GetProperty("PortalUrl").GetString() ?? "https://ralretro.example/",
            root.TryGetProperty("IpsApiKey", out var key) ? key.GetString() ?? "" : "");
    }
}

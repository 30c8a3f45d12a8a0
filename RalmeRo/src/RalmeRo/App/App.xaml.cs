using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Services.Links;
using RalmeRo.App.ViewModels;
namespace RalmeRo.App
{
    /// Application entry and composition root: creates the shared service client and viewmodels and wires the main window to the tray and service lifecycle.
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        MainWindow _window;

        /// Tray icon controller.
        global::App.Theming.TrayController _tray;
        DispatcherQueue _dispatcher;
        static App s_instance;

        /// Registers the running instance and the crash reporter, then loads the application markup.
        public App()
        {
            s_instance = this;
            // The saved language applies before any string or resource is read.
            AppLanguage.ApplyAtStartup();
            CrashReporter.Install(this);
            InitializeComponent();
        }

        /// Gets the running instance.
        public static App Current => s_instance;
        /// Gets the async interface to the background service.
        public ServiceClient Service { get; } = new();
        /// Gets the local settings, loaded eagerly so they are available before a viewmodel asks for them.
        public AppSettings Settings { get; } = AppSettings.Load();
        /// Gets the persisted account state.
        public AppState State { get; } = AppState.Load();
        /// Gets the account flow.
        public AccountService Account { get; private set; }
        /// Gets the gate that holds starting-page prompts until the window is in front.
        public AppPrompts Prompts { get; private set; }
        /// Gets the launch route selection shown and edited on the Home page.
        public RouteSelection Routing { get; private set; }
        /// Gets the Home page viewmodel for the route card and connect button.
        public HomeViewModel Home { get; private set; }
        /// Gets the Inspect page viewmodel.
        public InspectViewModel Inspect { get; private set; }
        /// Gets the Requester page viewmodel.
        public RequesterViewModel Requester { get; private set; }
        /// Gets the Settings page viewmodel.
        public SettingsViewModel SettingsPageModel { get; private set; }
        /// Gets the Startup page viewmodel.
        public StartupViewModel Startup { get; private set; }
        /// Gets the notifier for service events.
        internal global::App.Theming.CoreEventNotifier Alerts { get; private set; }
        /// Gets whether the shutdown sequence has started.
        public bool IsQuitting { get; private set; }
        /// Builds the services and view models, wires the window, tray and service events, then shows the window unless started minimized.
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            // One instance runs: a second launch (a deep link, a toast) hands its arguments to it
            // through the Windows App SDK and quits.
            var main = AppInstance.FindOrRegisterForKey("main");
            if (!main.IsCurrent)
            {
                await main.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
                Exit();
                return;
            }
            main.Activated += OnRedirected;
            _dispatcher = DispatcherQueue.GetForCurrentThread();
            Account = new AccountService(State, _dispatcher);
            // Settings sync reads the lock state through a delegate, so it always sees the current
            // value of Account.Locked even though Account is built here first.
            var sync = new SettingsSync(Service, Settings, () => Account.Locked);
            Routing = new RouteSelection(Settings, Account);
            Home = new HomeViewModel(Service, sync, Settings, Routing, _dispatcher);
            Inspect = new InspectViewModel(Service, sync, Settings);
            Requester = new RequesterViewModel(Service, Home, Settings, State, _dispatcher);
            Startup = new StartupViewModel(Service, _dispatcher);
            SettingsPageModel = new SettingsViewModel(Settings, sync, Home, Startup, _dispatcher);
            Alerts = new global::App.Theming.CoreEventNotifier(Service, Settings, _dispatcher);
            Alerts.RegisterActivationHandler();
            Analytics.Start(State);
            CrashReporter.SendPending(State);
            RegisterAnalytics();
            _window = new MainWindow();
            // The window is passed as a factory, so prompts find the window only when they need
            // it.
            Prompts = new AppPrompts(State, Home, Account, _dispatcher, () => _window);
            _tray = new global::App.Theming.TrayController(Home, Startup, Routing, ShowMainWindow, () => ShowPaywall(Resources2.ResourceKeys.aK()), Quit);
            // Tray visibility and account state follow each new manifest; the tray may still be
            // null if the event fires early, hence the null check.
            Prompts.ManifestChanged += (_, _) => { _tray?.UpdateRateVisibility(); Account.OnManifest(UpdateService.Manifest); };
            // Locking clears the app picked on the Requester page. Any lock change re-sends
            // settings, but only once a route exists.
            Account.LockChanged += async (_, _) =>
            {
                if (Account.Locked) Requester.SelectApp(null);
                if (sync.HasRoute) await sync.PushAsync();
            };
            _window.Activated += (_, e) =>
            {
                // Any activation other than deactivation counts as the user returning to the
                // window.
                if (e.WindowActivationState != WindowActivationState.Deactivated) Account.OnWindowActivated();
            };
            Service.ConnectionChanged += (_, connected) =>
            {
                // A service crash can be reported only after the connection has been
                // re-established. The report is queued onto the UI thread because the event may
                // arrive on another thread.
                if (connected) _dispatcher?.TryEnqueue(() => CrashReporter.ReportServiceCrash(State));
            };
            // Service, prompts and account are started only after every handler is attached, so no
            // early event goes unhandled.
            Service.Start();
            Prompts.Start();
            Account.Start();
            // Skip(1) drops the executable path.
            var launchArgs = Environment.GetCommandLineArgs().Skip(1).ToList();
            // A toast's launch leaves the window to the toast's own activation.
            var startMinimized = launchArgs.Any(a => a.Equals(global::App.Theming.StartupRegistration.BackgroundArgument, StringComparison.OrdinalIgnoreCase)
                || a == global::App.Theming.ToastActivation.ActivatedArgument);
            var launchLink = DeepLink.FindInArguments(launchArgs);
            if (!startMinimized) ShowMainWindow();
            // A minimized launch skips both the window and onboarding; a deep link still opens the
            // window afterwards.
            if (!startMinimized)
                _window.ShowOnboardingIfNeeded();
            if (launchLink != null) OpenLink(launchLink);
        }

        /// A later launch's command line, handed over on a platform thread: a link in it opens its page,
        /// anything else shows the window.
        void OnRedirected(object? sender, AppActivationArguments e)
        {
            var commandLine = (e.Data as global::Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs)?.Arguments ?? "";
            var link = DeepLink.FindInArguments(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (link == null) ShowMainWindowFromAnyThread(); else OpenLinkFromAnyThread(link);
        }

        /// Routes a deep link raised on a platform thread through the window's dispatcher. Null just shows the main window.
        public void OpenLinkFromAnyThread(string link)
        {
            // May run before OnLaunched has set up the dispatcher, in which case the request is
            // dropped.
            _dispatcher?.TryEnqueue(() => { if (link == null) ShowMainWindow(); else OpenLink(link); });
        }

        /// Shows the main window and opens the page a deep link asks for. An unknown link still shows the window.
        public void OpenLink(string link)
        {
            // The window is shown before the link is parsed, so even a link that fails to parse
            // still brings the app forward.
            ShowMainWindow();
            var window = _window;
            var parsed = global::RalmeRo.App.Services.Links.DeepLink.Parse(link);
            if (window == null || parsed == null) return;
            switch (parsed.Target)
            {
                case global::RalmeRo.App.Services.Links.DeepLinkTarget.Inspect:
                    window.PrefillInspect(parsed.Host);
                    break;
                case global::RalmeRo.App.Services.Links.DeepLinkTarget.Requester:
                    window.ShowTab(Resources2.ResourceKeys.z());
                    break;
                case global::RalmeRo.App.Services.Links.DeepLinkTarget.Settings:
                    window.ShowTab(Resources2.ResourceKeys.aA());
                    break;
                case global::RalmeRo.App.Services.Links.DeepLinkTarget.Premium:
                    // Premium users land on their own tab. Users offered premium get the paywall
                    // over a base tab; everyone else gets only that tab.
                    if (Account.IsPremium) { window.ShowTab(Resources2.ResourceKeys.aa()); break; }
                    if (Account.PremiumOffered) { window.ShowTab(Resources2.ResourceKeys.aB()); window.ShowPaywallAsync(Resources2.ResourceKeys.ab()); break; }
                    window.ShowTab(Resources2.ResourceKeys.aB());
                    break;
                default:
                    window.ShowTab(Resources2.ResourceKeys.aB());
                    break;
            }
        }

        /// Shows the main window on the Inspect tab with the host filled in ready to diagnose.
        public void ShowInspect(string host)
        {
            ShowMainWindow();
            _window?.ShowInspect(host);
        }

        internal global::RalmeRo.App.MainWindow MainWindowInstance => _window;
        /// True while the main window is shown.
        public bool IsWindowVisible => _window?.AppWindow.IsVisible ?? false;
        /// Marshals showing the window onto the UI thread.
        public void ShowMainWindowFromAnyThread() => _dispatcher?.TryEnqueue(ShowMainWindow);
        /// Shows the main window, brings it forward and lets the pending prompts know it is in front.
        public void ShowMainWindow()
        {
            if (_window == null) return;
            _window.AppWindow.Show();
            _window.Activate();
            // Prompts are released only once the window has actually been shown and activated.
            Prompts?.OnWindowShown();
        }
        /// Shows a brief notification from the tray icon.
        public void Notify(string text)
        {
            _tray?.ShowTrayNotification(text);
        }

        /// Shows the subscription paywall, bringing the main window forward first.
        public void ShowPaywall(string source)
        {
            ShowMainWindow();
            _window?.ShowPaywallAsync(source);
        }

        /// <summary>
        /// Zero when no window has been created yet.
        /// </summary>
        public nint WindowHandle => _window == null ? 0 : WinRT.Interop.WindowNative.GetWindowHandle(_window);
        /// Switches the main window to the route page.
        public void ShowRoutePage() => _window?.ShowRoutePage();
        /// Switches the main window to the Home tab.
        public void ShowHomePage() => _window?.ShowHomePage();
        /// Switches the main window to the Learn tab.
        public void ShowLearnPage() => _window?.ShowLearnPage();
        /// Opens the rules editor for the given list in the main window.
        public void ShowRulesEditor(RuleList list) => _window?.ShowRulesEditor(list);
        /// Switches the main window to the Rules page.
        public void ShowRulesPage() => _window?.ShowRulesPage();

        /// Routes settings changes into the product event log: a change to a watched setting or to one of the host lists logs a fixed event value.
        void RegisterAnalytics()
        {
            Settings.PropertyChanged += (_, e) =>
            {
                var name = e.PropertyName;
                // Only the listed property names produce an event; any other setting change is
                // ignored.
                string value = name == Resources2.ResourceKeys.KE() ? Resources2.ResourceKeys.hY()
                    : name == Resources2.ResourceKeys.Ke() ? Resources2.ResourceKeys.qy()
                    : name == Resources2.ResourceKeys.KF() ? Resources2.ResourceKeys.qZ()
                    : name == Resources2.ResourceKeys.Kf() ? Resources2.ResourceKeys.qz()
                    : name == Resources2.ResourceKeys.ed() ? Resources2.ResourceKeys.RA()
                    : null;
                if (value != null) Analytics.Log(Resources2.ResourceKeys.Ra(), (Resources2.ResourceKeys.RB(), value));
            };
            // Edits to any of the three host lists are logged with the same value as the last
            // watched setting.
            foreach (var list in new[] { Settings.DesyncList, Settings.BlockList, Settings.AllowList })
                list.CollectionChanged += (_, _) => Analytics.Log(Resources2.ResourceKeys.Ra(), (Resources2.ResourceKeys.RB(), Resources2.ResourceKeys.RA()));
        }

        /// Restarts the app so the language now set takes effect, removing the tray icon first.
        public void RestartForLanguage()
        {
            // Setting the field to null makes the later Quit call skip the tray.
            _tray?.Dispose();
            _tray = null;
            // The restart request is made before the tray icon is gone and the app shuts down. The
            // tray icon is disposed first so Quit does not dispose it a second time.
            global::Microsoft.Windows.AppLifecycle.AppInstance.Restart(string.Empty);
            Quit();
        }

        /// Shuts the application down: removes the tray icon, releases the Home model, flushes the product events, closes the service connection, then closes the window and exits.
        public async void Quit()
        {
            // Makes repeated calls from the tray, a restart or the window a no-op once shutdown
            // has begun.
            if (IsQuitting) return;
            IsQuitting = true;
            _tray?.Dispose();
            Home.Dispose();
            // Product events are flushed before the service connection is closed; the window is
            // closed and the process exits only after both awaits finish.
            await Analytics.StopAsync();
            await Service.DisposeAsync();
            _window?.Close();
            Exit();
        }
    }
}

/*
 * Hosts the web UI inside the window's WebView2 control and starts it once the window has loaded.
 * StartAsync gives WebView2 a per-user profile folder, maps the virtual host onto the ui folder
 * beside the executable, turns off browser features, confines navigation to that host, attaches a
 * UiBridge and opens index.html. Any failure during setup hides the web view and shows the
 * Fallback element instead.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Guardian.App;

/// <summary>
/// WebView2 host for the web UI. Served on a virtual https host mapped to the
/// build output's ui/ folder so the browser treats it as a secure context.
/// </summary>
public partial class ShellWindow : Window
{
    private const string VirtualHost = "guardian.local";
    private UiBridge? _bridge;

    public ShellWindow()
    {
        InitializeComponent();
        OpenLegacy.Click += (_, _) =>
        {
            new MainWindow().Show();
            Close();
        };
        // Setup waits for Loaded; StartAsync catches its own exceptions, so none escape this async
        // event handler.
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Guardian", "WebView2");
            // CreateDirectory does nothing when the folder already exists, so repeat launches
            // reuse the same profile.
            Directory.CreateDirectory(userData);

            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await Web.EnsureCoreWebView2Async(env);

            var core = Web.CoreWebView2;
            var uiFolder = Path.Combine(AppContext.BaseDirectory, "ui");
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost, uiFolder, CoreWebView2HostResourceAccessKind.Allow);

            var s = core.Settings;
            s.IsStatusBarEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;

            // The prefix includes the trailing slash, so a host such as guardian.local.example.com
            // fails the check and is cancelled.
            core.NavigationStarting += (_, e) =>
            {
                // Keep the UI on its own host; block anything that escapes it.
                if (!e.Uri.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                }
            };
            core.NewWindowRequested += (_, e) => e.Handled = true; // no popups

            _bridge = new UiBridge(core, this);

            var screen = Environment.GetCommandLineArgs().Any(a => a.Equals("--remove", StringComparison.OrdinalIgnoreCase))
                ? "?screen=guidance"
                : "";
            core.Navigate($"https://{VirtualHost}/index.html{screen}");
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            // ShowFallback does the logging for this case.
            ShowFallback(ex);
        }
        catch (Exception ex)
        {
            App.Log("ShellWindow", ex);
            ShowFallback(ex);
        }
    }

    private void ShowFallback(Exception ex)
    {
        App.Log("ShellWindow.Fallback", ex);
        Web.Visibility = Visibility.Collapsed;
        Fallback.Visibility = Visibility.Visible;
    }
}

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Gates.Core;
using Microsoft.Web.WebView2.Core;

namespace Gates.Desktop;

/// <summary>The signed-in family web console, embedded: it signs in with a one-time address, goes on to
/// the page it was opened for, and keeps to the console's own origin.</summary>
public sealed partial class ChecklistView : UserControl, IDisposable
{
    private Func<Task<Uri>>? _createSignIn;
    private Func<Task>? _refreshStatus;
    private Task? _initialization;
    private bool _signedIn;
    private int _reauthenticationsLeft = 1;
    private bool _disposed;

    public event EventHandler<Uri>? PageChanged;
    public event EventHandler? ReminderPlanRequested;

    /// <summary>The chore the list opens at, or the chore a page is for.</summary>
    public string? ChoreId { get; set; }

    /// <summary>The console page to go on to after sign-in; null for the chore list.</summary>
    public Uri? Page { get; set; }

    /// <summary>The status line shown under the page.</summary>
    public string? Freshness { get; set; }

    public ChecklistView()
    {
        InitializeComponent();
    }

    /// <summary>Starts the browser while the sign-in address is still being made.</summary>
    public void Prepare(Func<Task<Uri>> createSignIn, Func<Task> refreshStatus)
    {
        _createSignIn = createSignIn;
        _refreshStatus = refreshStatus;
        FreshnessText.Text = Freshness ?? "";
        FreshnessText.Visibility = string.IsNullOrEmpty(Freshness) ? Visibility.Collapsed : Visibility.Visible;
        _initialization ??= InitializeAsync();
    }

    public async Task OpenAsync(Uri signIn, Func<Task<Uri>> createSignIn, Func<Task> refreshStatus)
    {
        Prepare(createSignIn, refreshStatus);
        await _initialization!;
        if (_disposed) return;
        ErrorPanel.Visibility = Visibility.Collapsed;
        Browser.CoreWebView2.Navigate(signIn.AbsoluteUri);
    }

    public void ShowError(string message)
    {
        if (_disposed) return;
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    public void FocusPage() => Browser.Focus();

    public Task<byte[]> CaptureScreenshotAsync(Window window) => WindowScreenshot.CaptureAsync(window, [Browser]);

    private async Task InitializeAsync()
    {
        string profile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeG", "WebView2");
        var environment = await CoreWebView2Environment.CreateAsync(null, profile);
        if (_disposed) return;
        await Browser.EnsureCoreWebView2Async(environment);
        if (_disposed) return;
        var core = Browser.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.NavigationStarting += NavigationStarting;
        core.NavigationCompleted += NavigationCompleted;
        core.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            OpenOutside(args.Uri);
        };
        core.DownloadStarting += (_, args) => args.Cancel = true;
        core.PermissionRequested += (_, args) =>
        {
            args.Handled = true;
            args.SavesInProfile = false;
            args.State = Uri.TryCreate(args.Uri, UriKind.Absolute, out var origin) &&
                         WebPermissions.IsAllowed(args.PermissionKind.ToString(), origin)
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
        };
        core.WebMessageReceived += WebMessageReceived;
    }

    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var url)) { args.Cancel = true; return; }
        if (WebNavigation.IsReminderPlanRequest(url))
        {
            args.Cancel = true;
            ReminderPlanRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Anything off the console's own origin opens in the person's browser, not here.
        if (!WebNavigation.IsTrustedTempoOrigin(url))
        {
            args.Cancel = true;
            OpenOutside(args.Uri);
        }
    }

    private async void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (_disposed || !Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var url)) return;
        try
        {
            if (WebNavigation.ShouldReauthenticate(url, args.HttpStatusCode, _reauthenticationsLeft) && _createSignIn is not null)
            {
                _reauthenticationsLeft--;
                _signedIn = false;
                var signIn = await _createSignIn();
                if (!_disposed) Browser.CoreWebView2.Navigate(signIn.AbsoluteUri);
                return;
            }
            if (!args.IsSuccess)
            {
                ShowError("This page could not open. Check the internet connection and try again.");
                return;
            }
            ErrorPanel.Visibility = Visibility.Collapsed;
            if (!_signedIn)
            {
                // The sign-in lands on the console; go on to the page this view was opened for.
                var destination = WebNavigation.ChecklistDestinationAfterSignIn(url, ChoreId, Page);
                _signedIn = true;
                if (destination is not null && destination.AbsoluteUri != url.AbsoluteUri)
                {
                    Browser.CoreWebView2.Navigate(destination.AbsoluteUri);
                    return;
                }
            }
            PageChanged?.Invoke(this, url);
            if (_refreshStatus is not null) await _refreshStatus();
        }
        catch (Exception error)
        {
            DesktopLog.Error("Gates.Desktop.ChecklistView", "The family page could not continue", error);
            ShowError("This page could not open. " + error.Message);
        }
    }

    // The console asks the app to redeem a sign-in address; only our own endpoint is followed.
    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (_disposed || !Uri.TryCreate(args.Source, UriKind.Absolute, out var source) ||
            !WebNavigation.IsTrustedTempoOrigin(source))
            return;
        try
        {
            var signIn = WebSignInProtocol.Parse(args.WebMessageAsJson);
            _signedIn = false;
            Browser.CoreWebView2.Navigate(signIn.AbsoluteUri);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
        }
    }

    private static void OpenOutside(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception error) { DesktopLog.Error("Gates.Desktop.ChecklistView", "A link could not open", error); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Browser.Dispose();
    }
}

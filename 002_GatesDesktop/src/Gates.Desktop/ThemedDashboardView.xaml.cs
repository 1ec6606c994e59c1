/*
 * Hosts a WebView2 dashboard loaded from a local WebDashboard folder served under a virtual https
 * host, and exchanges JSON messages with it. ShowAsync stores the model, starts InitializeAsync
 * once and waits up to eight seconds. InitializeAsync then builds a per-user profile, locks down
 * the browser in Configure, navigates and starts a separate eight-second readiness timer. A
 * "ready" message from the client makes the view visible and clickable and renders the stored
 * model, while "action" messages raise ActionRequested. Every error path goes through Fail, which
 * latches a terminal failed state, after which Render and ShowStatus do nothing and ShowAsync
 * throws.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Gates.Desktop;

public sealed partial class ThemedDashboardView : UserControl, IDisposable
{
	/// <summary>
	/// Resolves through the virtual host mapping set in Configure to index.html inside the asset
	/// folder.
	/// </summary>
	private static readonly Uri Entry = new("https://dashboard.tempo.local/index.html");
	/// <summary>
	/// Web defaults write camel-cased property names, so the model's own properties reach the
	/// client camel-cased.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Kept so the "ready" handler can render a model that arrived before the client was ready.
	/// </summary>
	private object? _model;
	/// <summary>
	/// Set only after Configure succeeds, so a startup that returned early because of disposal
	/// leaves it false.
	/// </summary>
	private bool _initialized;
	private bool _ready;
	private bool _failed;
	private bool _disposed;
	/// <summary>
	/// Shared by repeated ShowAsync calls through ??=, so InitializeAsync runs at most once.
	/// </summary>
	private Task? _initialization;

	public event EventHandler<ThemedDashboardAction>? ActionRequested;
	public event EventHandler? RendererFailed, RendererReady;
	// Ready requires the bundled client; failed is terminal and mutually exclusive.
	public bool BrowserReady => _ready && !_failed;
	public bool BrowserStarting => _initialization is not null && !_ready && !_failed;

	internal WebView2CompositionControl BrowserControl => Browser;

	public ThemedDashboardView()
	{
		InitializeComponent();
		Browser.DefaultBackgroundColor = System.Drawing.Color.Transparent;
	}

	public async Task ShowAsync(object model)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		_model = model;
		if (_failed)
			throw new InvalidOperationException("The themed dashboard renderer is unavailable.");
		if (!_initialized)
		{
			// The browser needs a measured parent while it initializes; keep it out of normal
			// pointer routing until the v2 client proves readiness.
			Visibility = Visibility.Visible;
			Opacity = 0;
			IsHitTestVisible = false;
			ApplyTemplate();
			UpdateLayout();
			_initialization ??= InitializeAsync();
			// On timeout the startup task keeps running and Fail latches the failure; if
			// InitializeAsync already called Fail, this second call is a no-op.
			try { await _initialization.WaitAsync(TimeSpan.FromSeconds(8)); }
			catch (Exception ex) { Fail(ex); throw; }
		}
		// If the client is not ready yet, the stored model is rendered later by the ready handler.
		if (_ready) Render();
	}

	public void ShowStatus(string status, string? actionStatus = null)
	{
		if (_disposed || !_ready || _failed)
			return;
		// Posts only while the browser still shows the entry page.
		if (!ThemedDashboardProtocol.IsEntry(Browser.Source?.AbsoluteUri ?? ""))
			return;
		// Web defaults keep nulls, so ShowStatus("Saving") posts
		// {"type":"status","status":"Saving","actionStatus":null}.
		try { Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "status", status, actionStatus }, JsonOptions)); }
		catch (Exception ex) { Fail(ex); }
	}

	private async Task InitializeAsync()
	{
		string assetFolder = Path.Combine(AppContext.BaseDirectory, "WebDashboard");
		// This check sits outside the try, so ShowAsync's catch is the one that calls Fail for it.
		if (!File.Exists(Path.Combine(assetFolder, "index.html")))
			throw new FileNotFoundException("The bundled dashboard is missing.");
		try
		{
			string profile = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"TimeG", "WebView2", "Dashboard");
			var environment = await CoreWebView2Environment.CreateAsync(null, profile);
			// Each await is followed by a disposal check, so a Dispose that ran meanwhile stops
			// startup before it touches the disposed Browser.
			if (_disposed)
				return;
			await Browser.EnsureCoreWebView2Async(environment);
			if (_disposed)
				return;
			Configure(Browser.CoreWebView2, assetFolder);
			_initialized = true;
			// Navigating only after Configure means the host mapping and navigation filter already
			// apply to the first load.
			Browser.CoreWebView2.Navigate(Entry.AbsoluteUri);
			// The timer is not awaited; initialization completes as soon as navigation starts.
			_ = WaitForReadyAsync();
		}
		catch (Exception ex)
		{
			Fail(ex);
			throw;
		}
	}

	private void Configure(CoreWebView2 core, string assetFolder)
	{
		// No default WebView2 chrome, downloads, inspector, browser credentials/autofill, or
		// arbitrary navigation. The v2 client is bundled as a local compiled file.
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.AreBrowserAcceleratorKeysEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		core.Settings.IsGeneralAutofillEnabled = false;
		core.Settings.IsPasswordAutosaveEnabled = false;
		core.Settings.IsWebMessageEnabled = true;
		core.SetVirtualHostNameToFolderMapping(
			"dashboard.tempo.local", assetFolder, CoreWebView2HostResourceAccessKind.DenyCors);
		core.NavigationStarting += (_, args) =>
		{
			// Cancels every navigation that IsEntry rejects, including links inside the client.
			if (!ThemedDashboardProtocol.IsEntry(args.Uri)) args.Cancel = true;
		};
		core.NavigationCompleted += (_, args) =>
		{
			if (!args.IsSuccess) Fail(new InvalidOperationException("The bundled dashboard did not load."));
		};
		core.NewWindowRequested += (_, args) => args.Handled = true;
		core.DownloadStarting += (_, args) => args.Cancel = true;
		core.PermissionRequested += (_, args) =>
		{
			args.Handled = true;
			args.SavesInProfile = false;
			args.State = CoreWebView2PermissionState.Deny;
		};
		// The "*" filter sends every request of every kind through WebResourceRequested below.
		core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
		// Prevent a malformed client from using its isolated profile as a general
		// network proxy. No CDN, no preview network, and no external request.
		core.WebResourceRequested += (_, args) =>
		{
			// Requests on another scheme, host or port, or carrying user info, get an empty 403
			// response.
			if (!IsLocalResource(args.Request.Uri))
				args.Response = core.Environment.CreateWebResourceResponse(
					new MemoryStream(), 403, "Forbidden", "Content-Type: text/plain");
		};
		core.WebMessageReceived += WebMessageReceived;
		core.ProcessFailed += (_, _) => Fail(new InvalidOperationException("The dashboard renderer stopped."));
	}

	private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
	{
		// Messages from any page other than the entry page are dropped.
		if (_disposed || !ThemedDashboardProtocol.IsEntry(args.Source)) return;
		try
		{
			var message = ThemedDashboardProtocol.Parse(args.WebMessageAsJson);
			if (message?.Type == "failed")
			{
				Fail(new InvalidOperationException("The bundled dashboard reported a startup failure."));
				return;
			}
			if (message?.Type == "ready")
			{
				// A late "ready" after a failure is ignored, so the failed state stays terminal.
				if (_failed) return;
				_ready = true;
				Opacity = 1;
				IsHitTestVisible = true;
				Render();
				RendererReady?.Invoke(this, EventArgs.Empty);
				return;
			}
			// An action message without an Action value is ignored; Id is passed through as
			// received.
			if (message?.Type == "action" && message.Action is { } action)
				ActionRequested?.Invoke(this, new ThemedDashboardAction(action, message.Id));
		}
		catch (JsonException)
		{
			// A malformed local message must fail closed and never re-enter the state machine.
		}
		catch (Exception ex)
		{
			DesktopLog.Error("Gates.Desktop.ThemedDashboard", "Dashboard action failed", ex);
		}
	}

	private void Render()
	{
		if (_disposed || !_ready || _failed || _model is null)
			return;
		if (!ThemedDashboardProtocol.IsEntry(Browser.Source?.AbsoluteUri ?? ""))
			return;
		Browser.CoreWebView2.PostWebMessageAsJson(
			JsonSerializer.Serialize(new { type = "render", model = _model }, JsonOptions));
	}

	private async Task WaitForReadyAsync()
	{
		await Task.Delay(TimeSpan.FromSeconds(8));
		// If "ready" arrived in time, this does nothing; Fail is also a no-op after an earlier
		// failure.
		if (!_disposed && !_ready)
			Fail(new TimeoutException("The bundled dashboard did not become ready."));
	}

	private void Fail(Exception error)
	{
		// Only the first failure logs and raises RendererFailed.
		if (_disposed || _failed)
			return;
		_failed = true;
		// Restores opacity so FailurePanel is seen; hit testing is left as it was.
		Opacity = 1;
		FailurePanel.Visibility = Visibility.Visible;
		DesktopLog.Error("Gates.Desktop.ThemedDashboard", "The themed dashboard renderer failed", error);
		RendererFailed?.Invoke(this, EventArgs.Empty);
	}

	private static bool IsLocalResource(string? value) =>
		Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
		uri.Scheme == Uri.UriSchemeHttps &&
		uri.Host == "dashboard.tempo.local" &&
		uri.Port == 443 &&
		uri.UserInfo.Length == 0;

	public void Dispose()
	{
		// Repeated calls return at once; afterwards Fail, Render and the message handler all stop
		// early.
		if (_disposed) return;
		_disposed = true;
		Browser.Dispose();
	}
}

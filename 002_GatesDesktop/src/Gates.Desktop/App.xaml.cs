using System.Windows;
using Gates.Core;
using Microsoft.Win32;

namespace Gates.Desktop;

public partial class App : Application
{
    private static readonly Uri DarkPalette = new("/Gates.Desktop;component/src/Gates.Desktop/Palette.Dark.xaml", UriKind.Relative);
    private ResourceDictionary? _lightPalette;

    public AppAppearance Appearance { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        // One desktop per session: the second exits at once, with the code the supervisor reads as expected.
        if (SingleDesktop.AnotherIsRunning())
        {
            Shutdown((int)TempoEnds.AlreadyRunningExitCode);
            return;
        }
        base.OnStartup(e);
        // The app lives in the tray: closing the window only hides it, and QuitTempo ends the process.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        UsePalette();
        Appearance.Changed += (_, _) => UsePalette();
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(Appearance.WindowsChanged);
        // Its timer and first refresh start once it has loaded.
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A running UI test session stops listening with the app.
        Testing.Stop();
        base.OnExit(e);
    }

    // Swaps the one merged palette dictionary; every surface paints through DynamicResource.
    private void UsePalette()
    {
        _lightPalette ??= Resources.MergedDictionaries[0];
        var dark = Appearance.Dark;
        if (dark == (Resources.MergedDictionaries[0] != _lightPalette)) return;
        Resources.MergedDictionaries[0] = dark ? new ResourceDictionary { Source = DarkPalette } : _lightPalette;
    }
}

/// <summary>The look chosen on this PC: the native window in Windows' own light or dark, or the themed
/// dashboard page in light or dark. The service's setting seeds it; a pick made here wins.</summary>
public sealed class AppAppearance
{
    private const string SystemChoice = "system";
    private bool _picked;

    public event EventHandler? Changed;

    public IReadOnlyList<AppTheme> Themes { get; } =
        [new(SystemChoice, "Match Windows", false), new("light", "Light", true), new("dark", "Dark", true)];

    public string Choice { get; private set; } = SystemChoice;

    public bool IsThemed => Themes.First(theme => theme.Id == Choice).Themed;

    public bool Dark => Choice == "dark" || Choice == SystemChoice && !WindowsAppsLight();

    /// <summary>False when the service names a look this build does not know.</summary>
    public bool Seed(string choice)
    {
        if (Themes.All(theme => theme.Id != choice)) return false;
        if (!_picked) Use(choice);
        return true;
    }

    public void Choose(string choice)
    {
        _picked = true;
        Use(choice);
    }

    /// <summary>Windows switched light or dark: "Match Windows" follows it.</summary>
    public void WindowsChanged()
    {
        if (Choice == SystemChoice) Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Use(string choice)
    {
        if (choice == Choice) return;
        Choice = choice;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static bool WindowsAppsLight() =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is not 0;
}

public sealed record AppTheme(string Id, string Name, bool Themed);

/*
 * Shows the last seven days of log text, collected through the pipe client, in a WPF window,
 * optionally filtered to errors only, and lets the user copy or save it. The constructor sets the
 * labels and starts the first load when the window has loaded, and toggling the filter reloads. A
 * load counter drops results that a newer load has overtaken. Copy and save both use CRLF line
 * endings and report the outcome in the status panel.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Gates.Core;
using Microsoft.Win32;

namespace Gates.Desktop;

public partial class LogWindow : Window
{
    /// <summary>
    /// Size limit passed to every CollectAsync call.
    /// </summary>
    const int MaxBytes = 1024 * 1024;
    static readonly TimeSpan LogSpan = TimeSpan.FromDays(7);
    readonly GatesPipeClient _pipe;
    int _loads;

    public LogWindow(Window owner, GatesPipeClient pipe)
    {
        InitializeComponent();
        DesktopUsage.Record("pc.log.open");
        Owner = owner;
        _pipe = pipe;
        Title = GatesCopy.LogTitle;
        CloseButton.Content = GatesCopy.Close;
        HeaderText.Text = GatesCopy.LogTitle;
        AboutText.Text = GatesCopy.LogAbout;
        ErrorsOnlyBox.Content = GatesCopy.LogErrorsOnly;
        CopyButton.Content = GatesCopy.LogCopy;
        SaveButton.Content = GatesCopy.LogSave;
        Loaded += async (_, _) => await LoadAsync();
    }

    async Task LoadAsync()
    {
        // Each load takes a ticket. If the filter is toggled mid-await, a newer load bumps _loads
        // and this older result is discarded below.
        var load = ++_loads;
        SetStatus("");
        var errorsOnly = ErrorsOnlyBox.IsChecked == true;
        var shown = await DesktopLog.CollectAsync(_pipe, LogSpan, errorsOnly, MaxBytes);
        // With the filter on, a second unfiltered collection supplies the total for the "n of m
        // lines" count; otherwise the shown text is reused.
        var all = errorsOnly ? await DesktopLog.CollectAsync(_pipe, LogSpan, false, MaxBytes) : shown;
        if (load != _loads) return;
        CountText.Text = errorsOnly ? $"{Lines(shown)} of {Lines(all)} lines · {DateTime.Now.ToString("dddd d MMMM", CultureInfo.InvariantCulture)}" : "";
        LogText.Text = string.IsNullOrEmpty(shown) ? GatesCopy.LogEmpty : shown;
        LogText.ScrollToEnd();
        CopyButton.IsEnabled = SaveButton.IsEnabled = !string.IsNullOrEmpty(shown);
    }

    async void ErrorsOnly_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised before the window has loaded, since the Loaded handler does the
        // first load.
        if (IsLoaded) await LoadAsync();
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures, such as another process holding the clipboard, go to the status
            // panel rather than escaping.
            Clipboard.SetText(LogText.Text.ReplaceLineEndings("\r\n"));
            SetStatus(GatesCopy.LogCopied);
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message);
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"tempo-log-{DateTime.Now:yyyy-MM-dd-HHmm}.txt",
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(dialog.FileName, LogText.Text.ReplaceLineEndings("\r\n"), new UTF8Encoding(false));
            SetStatus(GatesCopy.LogSaved);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus(exception.Message);
        }
    }

    /// <summary>
    /// For "a\r\nb\n": normalised to "a\nb\n", trimmed to "a\nb", split into 2, so a trailing
    /// newline adds no line.
    /// </summary>
    static int Lines(string text) => string.IsNullOrEmpty(text) ? 0
        : text.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n').Length;

    void SetStatus(string text)
    {
        StatusText.Text = text;
        // An empty message hides the panel, so the SetStatus("") at the start of each load clears
        // old messages.
        StatusPanel.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}

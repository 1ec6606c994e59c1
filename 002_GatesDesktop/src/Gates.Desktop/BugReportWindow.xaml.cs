using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>Feedback with a screenshot of the screen it came from, sent to the service over the pipe.
/// An offline service spools it and says so.</summary>
public partial class BugReportWindow : Window
{
    static readonly TimeSpan LogSpan = TimeSpan.FromDays(1);
    readonly GatesPipeClient _pipe;
    readonly string _surface;
    readonly byte[] _screenshot;
    readonly BugReportMedia? _recording;
    bool _sent;

    public BugReportWindow(Window owner, GatesPipeClient pipe, string surface, byte[] screenshot, BugReportMedia? recording)
    {
        InitializeComponent();
        DesktopUsage.Record(UsageBeacons.FeedbackOpen);
        Owner = owner;
        _pipe = pipe;
        _surface = surface;
        _screenshot = screenshot;
        _recording = recording;
        Title = GatesCopy.FeedbackButton;
        HeadingText.Text = GatesCopy.FeedbackButton;
        AttachesText.Text = GatesCopy.FeedbackAttaches;
        IncludeLogBox.Content = GatesCopy.FeedbackIncludeLog;
        IncludeLogDetail.Text = GatesCopy.FeedbackIncludeLogDetail;
        SendButton.Content = GatesCopy.NotifySend;
        CancelButton.Content = GatesCopy.Close;
        ScreenshotImage.Source = Preview(screenshot);
        Loaded += (_, _) => DescriptionBox.Focus();
    }

    static BitmapImage? Preview(byte[] image)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 192;
            bitmap.StreamSource = new MemoryStream(image);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static string MimeType(byte[] image) =>
        image.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71 }) ? "image/png" : "image/jpeg";

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_sent)
        {
            Close();
            return;
        }
        SendButton.IsEnabled = false;
        ShowStatus("");
        try
        {
            var log = IncludeLogBox.IsChecked == true
                ? await DesktopLog.CollectAsync(_pipe, LogSpan, false, BugReportSubmission.MaxLogBytes)
                : null;
            var report = new BugReportSubmission(
                DescriptionBox.Text.Trim(),
                "windows",
                _surface,
                BuildIdentity.Version,
                Environment.OSVersion.VersionString,
                new BugReportMedia(MimeType(_screenshot), Convert.ToBase64String(_screenshot)),
                _recording,
                string.IsNullOrEmpty(log) ? null : log,
                ClientReportId: BugReportSubmission.NewReportId());
            report.Validate();
            var response = await _pipe.SendAsync(new { command = "feedback", report });
            if (!response.Ok && !response.FeedbackQueued)
            {
                ShowStatus(response.Error ?? "Feedback was not sent. Try again in a moment.");
                return;
            }
            if (!response.FeedbackQueued)
            {
                if (IsVisible) DialogResult = true;
                return;
            }
            // Queued offline: say so, and let the person close the window.
            _sent = true;
            DescriptionBox.IsReadOnly = true;
            IncludeLogBox.IsEnabled = false;
            SendButton.Content = GatesCopy.Close;
            CancelButton.Visibility = Visibility.Collapsed;
            ShowStatus(GatesCopy.FeedbackSavedOffline);
        }
        catch (InvalidDataException error)
        {
            ShowStatus(error.Message);
        }
        catch (Exception error)
        {
            DesktopLog.Error("Gates.Desktop.BugReportWindow", "Feedback could not be sent", error);
            ShowStatus(error.Message);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}

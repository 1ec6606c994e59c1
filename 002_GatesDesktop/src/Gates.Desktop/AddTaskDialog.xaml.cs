using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>The kid adds a task of their own: a title and when it is due (now, before the next zone, in an hour).</summary>
public partial class AddTaskDialog : Window
{
    readonly Func<OwnTaskRequest, Task<string?>> _submit;
    readonly string _timeZone;
    readonly DateTimeOffset _now;
    readonly IReadOnlyList<SendTaskDue> _choices;
    SendTaskDue _due;

    AddTaskDialog(DashboardSnapshot snapshot, Func<OwnTaskRequest, Task<string?>> submit)
    {
        InitializeComponent();
        _submit = submit;
        _timeZone = snapshot.Policy.TimeZoneIdentifier;
        _now = snapshot.ServerTime;
        _choices = SendTask.Choices(snapshot.Policy.Windows, _now, _timeZone);
        _due = _choices[0];
        Title = GatesCopy.SendTask.AddTask;
        HeadingText.Text = GatesCopy.SendTask.AddTask;
        PlaceholderText.Text = GatesCopy.SendTask.LinePlaceholder;
        TitleBox.MaxLength = SendTask.MaxTitleLength;
        AutomationProperties.SetName(TitleBox, GatesCopy.SendTask.LinePlaceholder);
        AddButton.Content = GatesCopy.SendTask.Add;
        CancelButton.Content = GatesCopy.SendTask.Cancel;
        foreach (var due in _choices)
        {
            var choice = new RadioButton
            {
                GroupName = "Due",
                Content = due.Kind switch
                {
                    SendTaskDueKind.BeforeZone => GatesCopy.SendTask.TileBefore(due.ZoneName ?? due.Zone ?? ""),
                    SendTaskDueKind.InAnHour => GatesCopy.SendTask.TileInAnHour,
                    _ => GatesCopy.SendTask.TileNow,
                },
                Style = (Style)FindResource("PlanChoice"),
                IsChecked = due == _due,
            };
            choice.Checked += (_, _) =>
            {
                _due = due;
                RenderNote();
            };
            DueChoices.Children.Add(choice);
        }
        RenderNote();
        AddButton.IsEnabled = false;
        Loaded += (_, _) => TitleBox.Focus();
    }

    public static void Show(Window owner, DashboardSnapshot snapshot, Func<OwnTaskRequest, Task<string?>> submit) =>
        new AddTaskDialog(snapshot, submit) { Owner = owner }.ShowDialog();

    void RenderNote() => NoteText.Text = GatesCopy.SendTask.Note(SendTask.DueClock(_due, _now, _timeZone));

    void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PlaceholderText.Visibility = TitleBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AddButton.IsEnabled = TitleBox.Text.Trim().Length > 0;
    }

    async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (TitleBox.Text.Trim().Length == 0) return;
        AddButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var error = await _submit(SendTask.Request(TitleBox.Text, _due, _now, _timeZone, stamp));
        if (error is null)
        {
            if (IsVisible) DialogResult = true;
            return;
        }
        ErrorText.Text = error;
        ErrorText.Visibility = Visibility.Visible;
        AddButton.IsEnabled = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}

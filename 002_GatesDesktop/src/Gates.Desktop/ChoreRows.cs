/*
 * Builds the WPF row that shows one chore occurrence. The row holds an optional tick box docked
 * left, a text column in the middle and a tail docked right, which is either a check-off button or
 * an empty placeholder. Row assembles the pieces, CheckGlyph draws the tick, and Paint looks up
 * each brush in the application resources by a key name the theme supplies. The caller passes in
 * callbacks: checkOff receives the chore id and the pressed button, and showExample receives the
 * chore id. The Gate theme changes both the glyph and the status text for excused chores and for
 * chores still waiting for a look.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Gates.Core;

namespace Gates.Desktop;

/// Today's chores, one row each. Every surface that shows chores uses these rows.
static class ChoreRows {
    public static UIElement Row(
        ChoreOccurrence chore, string timeZone, string photoDevice, ChoreRowTheme theme,
        Func<string, Button, Task> checkOff, Func<string, Task> showExample)
    {
        // Every size is multiplied by theme.Scale; at scale 1.5 the 13-point title becomes 19.5
        // and the 12-point margin becomes 18.
        var scale = theme.Scale;
        var gate = theme == ChoreRowTheme.Gate;
        // Only under the Gate theme do excused or awaiting-look chores get the outlined tick
        // instead of the filled one.
        var awaitingLook = gate && (chore.State == ChoreState.Excused || chore.AwaitingLook);

        // LastChildFill makes the content column, which is added last, take all width left between
        // the glyph and the tail.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12 * scale), LastChildFill = true };
        // Outstanding chores get no glyph, so the content's left margin drops from 10 to 0 to
        // match.
        if (!chore.IsOutstanding)
            row.Children.Add(CheckGlyph(done: true, theme, outlined: awaitingLook));
        var titleLine = new WrapPanel();
        titleLine.Children.Add(new TextBlock
        {
            Text = chore.Title,
            FontSize = 13 * scale,
            Foreground = Paint(theme.Ink),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (chore.NeedsPhoto)
            titleLine.Children.Add(new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(7, 2, 7, 2),
                CornerRadius = new CornerRadius(6),
                Background = Paint(theme.Soft),
                BorderBrush = Paint(theme.Rule),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = GatesCopy.PhotoTag.ToUpperInvariant(),
                    FontSize = 10.5 * scale,
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    Foreground = Paint(theme.Muted)
                }
            });

        // The right margin of 10 keeps text clear of the tail.
        var content = new StackPanel { Margin = new Thickness(chore.IsOutstanding ? 0 : 10, 0, 10, 0) };
        content.Children.Add(titleLine);
        // The first case that matches wins. An outstanding carry-over from last night shows
        // overdue since OverdueSince, or DueAt when that is null. Next come an excused chore under
        // Gate, then a done carry-over as a late receipt, then a Gate chore awaiting a look that
        // has DoneAt. After those, a pending overdue chore, then an outstanding chore as the zone
        // deadline joined with " · " to the due time. A done chore with DoneAt is shown as
        // self-reported; otherwise the line reads "done".
        content.Children.Add(new TextBlock
        {
            Text = chore is not null && chore.IsOutstanding && chore.FromLastNight
                ? GatesCopy.OverdueSince(chore.OverdueSince ?? chore.DueAt, DateTimeOffset.UtcNow, timeZone)
                : gate && chore?.State == ChoreState.Excused
                    ? GatesCopy.ChoreExcusedLine
                    : chore is not null && chore.FromLastNight
                        ? GatesCopy.ChoreLateReceipt(chore, DateTimeOffset.UtcNow, timeZone)
                        : gate && chore?.AwaitingLook == true && chore.DoneAt is { } lookedAt
                            ? GatesCopy.PhotoWaiting(lookedAt, timeZone)
                            : chore?.State == ChoreState.Pending && chore.IsOverdue(DateTimeOffset.UtcNow)
                                ? GatesCopy.ChoreWhen(chore, DateTimeOffset.UtcNow, timeZone)
                                : chore is { IsOutstanding: true }
                                    ? GatesCopy.ChoreDueBefore(GatesCopy.ZoneName(chore.Zone)) + " · " + GatesCopy.ChoreDue(chore.DueAt, timeZone)
                                    : chore?.DoneAt is { } doneAt ? GatesCopy.ChoreSelfReported(doneAt, timeZone) : "done",
            FontSize = 12 * scale,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = Paint(theme.Muted),
            TextWrapping = TextWrapping.Wrap
        });
        // The commitment line appears only while the chore is still outstanding.
        if (chore is not null && chore.IsOutstanding && chore.Commitment is { } said)
            content.Children.Add(new TextBlock
            {
                Text = GatesCopy.SaidWhen(said),
                FontSize = 12 * scale,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = Paint(theme.Teal),
                TextWrapping = TextWrapping.Wrap
            });
        // The example button needs all three: a showExample callback, an example photo, and an
        // outstanding chore.
        if (showExample is not null && chore.HasExamplePhoto && chore.IsOutstanding)
        {
            var example = new Button
            {
                Content = GatesCopy.ExamplePhotoKidTitle,
                Style = (Style)Application.Current.Resources[theme.QuietButton],
                FontSize = 12 * scale,
                Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = GatesCopy.ExamplePhotoInChecklist
            };
            // The chore title goes into the automation name so screen readers can tell apart the
            // same button on different rows.
            AutomationProperties.SetName(example, GatesCopy.ExamplePhotoKidTitle + ": " + chore.Title);
            example.Click += async (_, _) => await showExample(chore.Id);
            content.Children.Add(example);
        }

        // Every branch assigns a tail, so the child order of the row stays the same.
        UIElement tail;
        if (!chore.IsOutstanding)
            tail = new TextBlock();
        else if (chore.NeedsPhoto)
        {
            // Photo chores get no check-off button here; a line built from photoDevice takes its
            // place.
            content.Children.Add(new TextBlock
            {
                Text = GatesCopy.NoCamera(photoDevice),
                FontSize = 12 * scale,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Paint(theme.Ink)
            });
            tail = new TextBlock();
        }
        else
        {
            var done = new Button
            {
                Content = GatesCopy.ChoreCheckButton,
                Style = (Style)Application.Current.Resources[theme.DoneButton],
                FontSize = 13 * scale,
                Padding = new Thickness(12, 7, 12, 7),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(done, $"{done.Content}: {chore.Title}");
            // The pressed button is handed to checkOff together with the chore id.
            done.Click += async (_, _) => await checkOff(chore.Id, done);
            tail = done;
        }

        // The tail must be added before the content: the DockPanel fills its last child, so
        // swapping the two would stretch the tail.
        DockPanel.SetDock(tail, Dock.Right);
        row.Children.Add(tail);
        row.Children.Add(content);
        return row;
    }

    /// A 24 × 24 tick box: filled with the accent when checked off, an empty ring otherwise.
    /// Outlined: the accent ring and check with no fill.
    static UIElement CheckGlyph(bool done, ChoreRowTheme theme, bool outlined = false)
    {
        // The glyph is 24 units at scale 1, or 36 at scale 1.5.
        var size = 24 * theme.Scale;
        var box = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(2),
            BorderBrush = Paint(done ? theme.Teal : theme.Muted),
            Background = done && !outlined ? Paint(theme.Teal) : System.Windows.Media.Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The tick is drawn only when done: in Teal on a transparent box when outlined, otherwise
        // in Paper over a Teal fill.
        if (done)
            box.Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M5,12.5 L9.5,17 L19,7.5"),
                Stroke = Paint(outlined ? theme.Teal : theme.Paper),
                StrokeThickness = 3,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(4)
            };
        DockPanel.SetDock(box, Dock.Left);
        return box;
    }

    /// <summary>
    /// Each key must name a Brush in the application resources, or the cast throws.
    /// </summary>
    static Brush Paint(string key) => (Brush)Application.Current.Resources[key];
}

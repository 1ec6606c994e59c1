using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Gates.Core;
using Path = System.Windows.Shapes.Path;

namespace Gates.Desktop;

/// <summary>Chore rows as a family: the dashboard's and every other surface that draws one —
/// when it's due, your word, excuses, the check-off control.</summary>
internal static class DashboardRows
{
    // A chore row, laid out by the look: holding, narrow, or the standard list row. Every row
    // but the first is set apart from the one above by a rule.
    public static UIElement Chore(
        ChoreOccurrence chore,
        DashboardSnapshot snapshot,
        string when,
        ChoreRowLook look,
        ChoreRowActions actions,
        bool top)
    {
        FrameworkElement row = look.Holding && !look.Narrow ? HoldingRow(chore, snapshot, when, look, actions)
            : look.Narrow ? NarrowRow(chore, snapshot, when, look, actions)
            : StandardRow(chore, snapshot, when, look, actions);

        if (top)
        {
            return row;
        }
        // On a narrow page the rule and its padding tighten to match the narrow type.
        Border marked = new()
        {
            BorderBrush = Paint("Rule"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, look.Narrow ? 8 : 12, 0, 0),
            Margin = new Thickness(0, look.Narrow ? 8 : 12, 0, 0),
            Child = row,
        };
        return marked;
    }

    private static FrameworkElement StandardRow(
        ChoreOccurrence chore,
        DashboardSnapshot snapshot,
        string when,
        ChoreRowLook look,
        ChoreRowActions actions)
    {
        // The actions dock to the right: the example link, the remove button, then the
        // check-off control.
        DockPanel row = new DockPanel { LastChildFill = true };
        StackPanel action = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (chore.HasExamplePhoto && !chore.NeedsPhoto)
        {
            action.Children.Add(ExampleLink(chore, actions, new Thickness(0, 0, 12, 0)));
        }
        if (RemoveButton(chore, actions, new Thickness(0, 0, 8, 0)) is { } remove)
        {
            action.Children.Add(remove);
        }
        action.Children.Add(Control(chore, snapshot, look, actions));
        DockPanel.SetDock(action, Dock.Right);
        row.Children.Add(action);

        StackPanel texts = new() { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Title(chore, look.TitleSize));
        // "When" sits under the title; the plan link and the links follow.
        texts.Children.Add(Small(when, "Muted", new Thickness(0, 3, 0, 0)));
        if (PlanLink(chore, look, actions) is { } plan)
        {
            texts.Children.Add(plan);
        }
        if (look.Links)
        {
            texts.Children.Add(Links(chore, snapshot, actions, new Thickness(0, 5, 0, 0), true));
        }
        row.Children.Add(texts);
        return row;
    }

    // The plan link: the look's plan line, opening the plan editor. Null when the look has no
    // plan line or there is no editor to open.
    public static Button? PlanLink(ChoreOccurrence chore, ChoreRowLook look, ChoreRowActions actions)
    {
        if (look.PlanLine is not { } line || actions.EditPlan is not { } edit)
        {
            return null;
        }
        Button link = new() { Style = Style("LinkButton"), Content = line + " ›",
            Margin = new Thickness(0, 2, 0, 0), ToolTip = GatesCopy.Plan.Title };
        AutomationProperties.SetName(link, $"{GatesCopy.Plan.Title}: {chore.Title}, {line}");
        link.Click += async (_, _) => await edit(chore);
        return link;
    }

    private static FrameworkElement HoldingRow(
        ChoreOccurrence chore,
        DashboardSnapshot snapshot,
        string when,
        ChoreRowLook look,
        ChoreRowActions actions)
    {
        DockPanel row = new() { LastChildFill = true };

        if (chore.HasExamplePhoto && !chore.NeedsPhoto)
        {
            // The example photo as a framed tile at the right.
            Button tile = new()
            {
                Style = Style("ListRowButton"),
                Width = 140, Height = 88,
                Padding = new Thickness(0),
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Paint("Soft"),
                Content = ExampleTile(),
                ToolTip = GatesCopy.ExamplePhotoInChecklist,
            };
            AutomationProperties.SetName(tile, GatesCopy.ExamplePhotoKidTitle + ": " + chore.Title);
            tile.Click += async (_, _) => await actions.ShowExample(chore.Id);
            var photo = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = Paint("Rule"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = tile,
            };
            tile.Margin = new Thickness(0);
            DockPanel.SetDock(photo, Dock.Right);
            row.Children.Add(photo);
        }

        StackPanel texts = new();
        texts.Children.Add(Title(chore, 15));
        texts.Children.Add(Small(when, "Muted", new Thickness(0, 4, 0, 0)));
        if (look.Links)
        {
            texts.Children.Add(Links(chore, snapshot, actions, new Thickness(0, 4, 0, 0), true));
        }
        UIElement control = Control(chore, snapshot, look, actions);
        if (control is FrameworkElement done)
        {
            done.Margin = new Thickness(0, 12, 0, 0);
        }
        texts.Children.Add(control);
        row.Children.Add(texts);
        return row;
    }

    // On a narrow page the control sits on its own row beneath "when": side by side would
    // leave no measure for the text.
    private static FrameworkElement NarrowRow(
        ChoreOccurrence chore,
        DashboardSnapshot snapshot,
        string when,
        ChoreRowLook look,
        ChoreRowActions actions)
    {
        StackPanel texts = new();
        texts.Children.Add(Title(chore, look.Links ? 15 : look.TitleSize));
        TextBlock sub = new() { FontSize = 12.5, Foreground = Paint("Muted"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0) };
        sub.Inlines.Add(new Run(when));
        // Your word, when given, follows "when".
        if (chore.Commitment is { } said)
        {
            sub.Inlines.Add(new Run(" · "));
            sub.Inlines.Add(new Run(GatesCopy.SaidWhen(said)) { Foreground = Paint("Teal") });
        }
        texts.Children.Add(sub);
        WrapPanel buttons = new() { Margin = new Thickness(0, 6, 0, 0) };
        UIElement control = Control(chore, snapshot, look, actions);
        if (control is FrameworkElement done)
        {
            done.Margin = new Thickness(0, 0, 12, 0);
        }
        buttons.Children.Add(control);
        if (chore.HasExamplePhoto && !chore.NeedsPhoto)
        {
            buttons.Children.Add(ExampleLink(chore, actions, new Thickness(0)));
        }
        if (RemoveButton(chore, actions, new Thickness(0)) is { } remove)
        {
            buttons.Children.Add(remove);
        }
        texts.Children.Add(buttons);
        if (look.Links)
        {
            texts.Children.Add(Links(chore, snapshot, actions, new Thickness(0, 6, 0, 0), false));
        }
        return texts;
    }

    // The check-off control: a chore that must be photographed gets the device pill instead of
    // a button. The primary look carries a check icon ahead of its words.
    public static UIElement Control(ChoreOccurrence chore, DashboardSnapshot snapshot, ChoreRowLook look, ChoreRowActions actions)
    {
        if (chore.NeedsPhoto)
        {
            return PhotoPill(snapshot.PhotoDeviceName);
        }
        string label = look.Holding ? GatesCopy.ChoreDoneButton : GatesCopy.ChoreCheckButton;
        Button done = new()
        {
            Style = Style(look.Primary ? "WinPrimaryButton" : "WinButton"),
            Content = look.Primary ? IconText("CheckIcon", label, "Paper", 15, 14) : label,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(done, GatesCopy.ChoreCheckButton + ": " + chore.Title);
        done.Click += async (_, _) => await actions.CheckOff(chore.Id, done);
        return done;
    }

    // A kid may remove one of her own adds that is still outstanding. Null where it must not
    // show: not her add, no longer outstanding, or no way to remove.
    public static Button? RemoveButton(ChoreOccurrence chore, ChoreRowActions actions, Thickness margin)
    {
        if (!chore.AddedByKid || !chore.IsOutstanding || actions.Remove is not { } remove)
        {
            return null;
        }
        Button button = new() { Style = Style("WinSubtleButton"), Content = GatesCopy.SendTask.Remove,
            Padding = new Thickness(8, 0, 8, 0), Margin = margin };
        AutomationProperties.SetName(button, GatesCopy.SendTask.Remove + ": " + chore.Title);
        button.Click += async (_, _) => await remove(chore.Id, button);
        return button;
    }

    // A chore that must be photographed gets a quiet pill naming the device, and no button.
    public static UIElement PhotoPill(string device)
    {
        return new Border
        {
            Background = Paint("Soft"),
            CornerRadius = new CornerRadius(8),
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = IconText("TabletIcon", GatesCopy.NoCamera(device), "Muted", 16, 13, "Ink", 8),
        };
    }

    // See example: the photo the grown-up chose to show.
    public static Button ExampleLink(ChoreOccurrence chore, ChoreRowActions actions, Thickness margin)
    {
        Button link = new() { Style = Style("LinkButton"), FontSize = 13,
            Margin = margin, Content = IconText("PhotoIcon", GatesCopy.ExamplePhotoKidTitle, "Teal", 15, 13, "Teal", 6),
            ToolTip = GatesCopy.ExamplePhotoInChecklist };
        AutomationProperties.SetName(link, GatesCopy.ExamplePhotoKidTitle + ": " + chore.Title);
        link.Click += async (_, _) => await actions.ShowExample(chore.Id);
        return link;
    }

    // The photo tile's content: an icon and the words saying what it opens.
    private static UIElement ExampleTile() => new StackPanel
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            Icon("PhotoIcon", "Muted", 24),
            new TextBlock { Text = GatesCopy.ExamplePhotoKidTitle, FontSize = 12.5,
                Foreground = Paint("Muted"), Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center },
        },
    };

    private static UIElement Links(ChoreOccurrence chore, DashboardSnapshot snapshot, ChoreRowActions actions, Thickness margin, bool withSaid)
    {
        WrapPanel panel = new() { Margin = margin };
        if (chore.Commitment is { } said && withSaid)
        {
            panel.Children.Add(new TextBlock
            {
                Text = GatesCopy.SaidWhen(said), FontSize = 13.5, Foreground = Paint("Teal"),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        panel.Children.Add(Link(chore.Commitment == null ? GatesCopy.SayWhenButton : GatesCopy.ChangeSaidWhen, () => actions.SayWhen(chore)));
        ExcuseRequest? excuse = snapshot.ExcuseRequestFor(chore);
        panel.Children.Add(Dot());
        if (excuse != null && excuse.State == ExcuseRequestState.Pending)
        {
            panel.Children.Add(Small(GatesCopy.ExcuseSent, "Muted", new Thickness(0)));
        }
        else
        {
            panel.Children.Add(Link(GatesCopy.ExcuseButton, () => actions.Excuse(chore)));
            if (GatesCopy.ExcuseStatus(excuse) is { } status)
            {
                panel.Children.Add(Dot());
                panel.Children.Add(Small(status, "Muted", new Thickness(0)));
            }
        }
        return panel;
    }

    // An excused chore stops being a task: a receipt in its place, with the time it was
    // answered when there is one.
    public static UIElement Excused(ChoreOccurrence chore, DashboardSnapshot snapshot, bool top)
    {
        StackPanel line = new() { Orientation = Orientation.Horizontal };
        line.Children.Add(Icon("CheckIcon", "Teal", 16));
        line.Children.Add(new TextBlock
        {
            Text = GatesCopy.ExcusedReceipt(chore.Title), FontSize = 13,
            Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        if (snapshot.ExcuseRequestFor(chore)?.AnsweredAt is { } answered)
        {
            line.Children.Add(new TextBlock
            {
                Text = PolicyTime.Clock(answered, snapshot.Policy.TimeZoneIdentifier), FontSize = 13,
                Foreground = Paint("Muted"), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // Quiet: set apart by the rule, no button.
        Border marked = new()
        {
            BorderBrush = Paint("Rule"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Margin = new Thickness(0, top ? 12 : 8, 0, 0),
            Child = line,
        };
        return marked;
    }

    // A page's row: its icon and text, and at the edge an external or chevron mark unless
    // the page is narrow.
    public static UIElement PageRow(string icon, string text, bool followsRoute, bool narrow)
    {
        DockPanel row = new() { LastChildFill = true };
        if (!narrow)
        {
            Path mark = Icon(followsRoute ? "ExternalIcon" : "ChevronRightIcon", "Muted", 14);
            DockPanel.SetDock(mark, Dock.Right);
            row.Children.Add(mark);
        }
        row.Children.Add(IconText(icon, text, "Teal", 16, 14, "Ink", 10));
        return row;
    }

    // An icon ahead of text, vertically centered.
    public static StackPanel IconText(string icon, string text, string iconBrush, double iconSize, double fontSize = 14, string? textBrush = null, double gap = 8)
    {
        StackPanel stack = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Icon(icon, iconBrush, iconSize));
        TextBlock label = new() { Text = text, FontSize = fontSize, Margin = new Thickness(gap, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (textBrush != null)
        {
            label.Foreground = Paint(textBrush);
        }
        stack.Children.Add(label);
        return stack;
    }

    public static Path Icon(string geometry, string brush, double size)
    {
        return new Path
        {
            Style = (Style)Application.Current.Resources["Icon"],
            Data = (Geometry)Application.Current.Resources[geometry],
            Stroke = Paint(brush),
            Width = size,
            Height = size,
        };
    }

    // Marks a chore that must be photographed, after the title, quiet — the title still leads.
    public static UIElement PhotoTag() => new Border
    {
        Margin = new Thickness(8, 0, 0, 0),
        Padding = new Thickness(7, 2, 7, 2),
        CornerRadius = new CornerRadius(6),
        Background = Paint("Soft"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = GatesCopy.PhotoTag.ToUpperInvariant(),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            Foreground = Paint("Muted"),
        },
    };

    // Title and tag share one flow: on a tight row the tag wraps below the title rather than
    // forcing the row past its width.
    private static UIElement Title(ChoreOccurrence chore, double size)
    {
        WrapPanel line = new();
        line.Children.Add(new TextBlock
        {
            Text = chore.Title,
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (chore.NeedsPhoto)
        {
            line.Children.Add(PhotoTag());
        }
        return line;
    }

    public static TextBlock Small(string text, string brush, Thickness margin) => new()
    {
        Text = text,
        FontSize = 12.5,
        Foreground = Paint(brush),
        Margin = margin,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static Button Link(string text, Func<Task> click)
    {
        Button button = new() { Style = Style("LinkButton"), Content = text };
        button.Click += async (_, _) => await click();
        return button;
    }

    private static TextBlock Dot() => new()
    {
        Text = "·",
        FontSize = 12.5,
        Foreground = Paint("Rule"),
        Margin = new Thickness(8, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static Brush Paint(string key) => (Brush)Application.Current.Resources[key];

    private static Style Style(string key) => (Style)Application.Current.Resources[key];
}

/*
 * Builds modal dialogs in code as right-to-left windows with a title line, a message and a row of
 * buttons, and returns the user's choice. Confirm and Info share one builder, while Prompt builds
 * its own window with a text field and three buttons. Each window calls Windows11Chrome.Apply when
 * created and ThemeManager.Apply once loaded, so its colours follow the mode ThemeManager
 * currently holds. ShowDialog blocks until a button sets DialogResult or the window is closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace InvoiceGoReceiver;

/// <summary>
/// Persian modal dialogs for the receiver.
///
/// Every dialog in the app is rendered with normal WPF controls
/// (TextBlock / Button / TextBox) instead of MessageBox, so Persian text is
/// shaped correctly and all modal dialogs look consistent.
/// </summary>
internal static class PersianDialog
{
    /// <summary>
    /// True only when the primary button set DialogResult to true; cancelling or closing from the
    /// title bar makes ShowDialog return false or null, and both map to false.
    /// </summary>
    public static bool Confirm(Window? owner, string message, string title)
    {
        var dialog = Create(owner, message, title, confirm: true);
        return dialog.ShowDialog() == true;
    }

    public static void Info(Window? owner, string message, string title)
    {
        var dialog = Create(owner, message, title, confirm: false);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns the typed device name, an empty string when the user chose to
    /// clear it, or null when the dialog is cancelled.
    /// </summary>
    public static string? Prompt(Window? owner, string title, string message, string initialValue)
    {
        // Same window shell as Create but with different height limits, so the height fits the
        // content between 210 and 480 pixels while the width stays at 480.
        var dialog = new Window
        {
            Owner = owner,
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MinHeight = 210,
            MaxHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FlowDirection = FlowDirection.RightToLeft
        };
        Windows11Chrome.Apply(dialog);

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // The field runs left to right inside the right-to-left window and holds at most 64
        // characters; Padding is zero because the horizontal inset comes from the ScrollViewer
        // margin in the template below.
        var input = new TextBox
        {
            Text = initialValue,
            MaxLength = 64,
            Height = 44,
            FontSize = 15,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            FlowDirection = FlowDirection.LeftToRight
        };

        // A bare TextBox draws as the stock sunken border. Give it a flat,
        // rounded border that matches the rest of the dialog: white field,
        // soft border. ScrollViewer.PART_ContentHost is WPF's standard text
        // surface; TextBox looks it up by that exact name to host the typed text.
        var host = new FrameworkElementFactory(typeof(Border));
        host.SetValue(Border.BackgroundProperty, Brushes.White);
        host.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(223, 229, 240)));
        host.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        host.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));

        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.Name = "PART_ContentHost";
        scroll.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
        scroll.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        scroll.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        host.AppendChild(scroll);

        var template = new ControlTemplate(typeof(TextBox))
        {
            VisualTree = host
        };
        // The replacement template drops the stock border, so the rounded Border is the only
        // frame; ThemeManager recolours it later as a Border whose templated parent is this
        // TextBox.
        input.Template = template;
        panel.Children.Add(input);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 18, 0, 0)
        };
        var saveButton = new Button { Content = "ذخیره نام", MinWidth = 110, Height = 38 };
        var clearButton = new Button { Content = "حذف نام", MinWidth = 90, Height = 38, Margin = new Thickness(8, 0, 0, 0) };
        var cancelButton = new Button { Content = "انصراف", MinWidth = 90, Height = 38, Margin = new Thickness(8, 0, 0, 0) };

        // Captured by the handlers below and read only when ShowDialog returns true; every path
        // that sets DialogResult to true assigns it first, so cancel or a title-bar close yields
        // null whatever was typed.
        string? result = null;
        // Trimming means a name typed as "  Desk 1 " comes back as "Desk 1", and a field of only
        // spaces comes back as an empty string, the same as the clear button.
        saveButton.Click += (_, _) => { result = input.Text.Trim(); dialog.DialogResult = true; };
        clearButton.Click += (_, _) => { result = ""; dialog.DialogResult = true; };
        cancelButton.Click += (_, _) => { dialog.DialogResult = false; };
        // Enter takes the same path as the save button.
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                result = input.Text.Trim();
                dialog.DialogResult = true;
            }
        };

        buttons.Children.Add(saveButton);
        buttons.Children.Add(clearButton);
        buttons.Children.Add(cancelButton);
        panel.Children.Add(buttons);

        dialog.Content = panel;
        // Theming waits for Loaded because the recolouring walks the visual tree, which holds
        // template parts such as the field's Border only after layout; selecting all the initial
        // text lets the first keystroke replace it.
        dialog.Loaded += (_, _) =>
        {
            ThemeManager.Apply(dialog);
            input.Focus();
            input.SelectAll();
        };

        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Shared by Confirm and Info: confirm switches the primary label and adds a cancel button,
    /// otherwise the single button only acknowledges.
    /// </summary>
    private static Window Create(Window? owner, string message, string title, bool confirm)
    {
        var dialog = new Window
        {
            Owner = owner,
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MinHeight = 180,
            MaxHeight = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FlowDirection = FlowDirection.RightToLeft
        };
        Windows11Chrome.Apply(dialog);

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 14)
        });
        // A backslash followed by the letter n in the message becomes a real line break, so such a
        // message wraps to a new line there instead of showing those two characters.
        panel.Children.Add(new TextBlock
        {
            Text = message.Replace("\\n", "\n"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 25,
            Margin = new Thickness(0, 0, 0, 20)
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var primary = new Button
        {
            Content = confirm ? "بله، ادامه بده" : "تأیید",
            MinWidth = 120,
            Height = 38
        };
        // Setting DialogResult on a window shown with ShowDialog is what makes ShowDialog return
        // true to Confirm.
        primary.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
        buttons.Children.Add(primary);

        if (confirm)
        {
            var cancel = new Button
            {
                Content = "انصراف",
                MinWidth = 90,
                Height = 38,
                Margin = new Thickness(10, 0, 0, 0)
            };
            cancel.Click += (_, _) => { dialog.DialogResult = false; dialog.Close(); };
            buttons.Children.Add(cancel);
        }

        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => ThemeManager.Apply(dialog);
        return dialog;
    }
}

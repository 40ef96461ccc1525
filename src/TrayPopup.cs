/*
 * Shows a borderless, topmost, right-to-left popup menu with a title and four actions, coloured by
 * the dark flag. On Loaded it places itself next to the cursor, which sits on the tray icon,
 * converting between physical pixels and WPF units. It hides when it loses focus. A click hides
 * the popup, runs the chosen action later at background priority, logs and reports any exception,
 * and then closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinFormsCursor = System.Windows.Forms.Cursor;
using WinFormsScreen = System.Windows.Forms.Screen;
using WpfCursors = System.Windows.Input.Cursors;

namespace InvoiceGoReceiver;

internal sealed class TrayPopup : Window
{
    private readonly Action showApp;
    private readonly Action openDocuments;
    private readonly Action checkUpdates;
    private readonly Action exitApp;

    public TrayPopup(bool dark, Action showApp, Action openDocuments, Action checkUpdates, Action exitApp)
    {
        this.showApp = showApp;
        this.openDocuments = openDocuments;
        this.checkUpdates = checkUpdates;
        this.exitApp = exitApp;
        // Height follows the content, so the final size is known only after layout, which is why
        // placement waits for Loaded.
        Width = 316; SizeToContent = SizeToContent.Height; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = true; Topmost = true; AllowsTransparency = true;
        Background = Brushes.Transparent; FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("Segoe UI"); WindowStartupLocation = WindowStartupLocation.Manual;
        var panel = dark ? Color.FromRgb(30, 37, 49) : Colors.White;
        var ink = dark ? Color.FromRgb(235, 240, 249) : Color.FromRgb(29, 43, 67);
        var muted = dark ? Color.FromRgb(174, 188, 209) : Color.FromRgb(105, 119, 140);
        var outline = dark ? Color.FromRgb(67, 80, 101) : Color.FromRgb(224, 231, 242);
        var hover = dark ? Color.FromRgb(47, 61, 83) : Color.FromRgb(235, 241, 251);
        var shell = new Border
        {
            Background = new SolidColorBrush(panel), BorderBrush = new SolidColorBrush(outline),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(12),
            Margin = new Thickness(12), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = dark ? .36 : .2, BlurRadius = 24, ShadowDepth = 5 }
        };
        var stack = new StackPanel(); shell.Child = stack; Content = shell;
        stack.Children.Add(new TextBlock { Text = "فاکتور بازرگانی", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(ink), Margin = new Thickness(10, 7, 10, 3) });
        stack.Children.Add(new TextBlock { Text = "مرکز دریافت اسناد تجاری", FontSize = 11.5, Foreground = new SolidColorBrush(muted), Margin = new Thickness(10, 0, 10, 13) });
        // Items are added in order, with separators between the groups; the last item uses the red
        // danger colour.
        Item("نمایش برنامه", "\uE8A7", showApp); Item("باز کردن پوشه اسناد", "\uE8B7", openDocuments);
        Separator(outline); Item("بررسی به‌روزرسانی", "\uE777", checkUpdates); Separator(outline);
        Item("خروج کامل", "\uE8BB", exitApp, true);
        // Clicking anywhere else hides the popup instead of closing it; the IsVisible check avoids
        // a second Hide.
        Deactivated += (_, _) => { if (IsVisible) Hide(); };
        Loaded += (_, _) => PlaceNearTray();

        // The parameter hides the outer outline variable, but callers pass that same colour.
        void Separator(Color outline)
        {
            stack.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(outline), Margin = new Thickness(10, 7, 10, 7) });
        }

        void Item(string caption, string glyph, Action action, bool danger = false)
        {
            var button = new Button
            {
                Height = 44, Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(11, 0, 11, 0),
                BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = WpfCursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            var row = new DockPanel { LastChildFill = true };
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16,
                Foreground = new SolidColorBrush(danger ? Color.FromRgb(213, 76, 85) : Color.FromRgb(65, 117, 203)),
                VerticalAlignment = VerticalAlignment.Center, Width = 31
            };
            DockPanel.SetDock(icon, Dock.Right); row.Children.Add(icon);
            row.Children.Add(new TextBlock { Text = caption, FontSize = 13.5, Foreground = new SolidColorBrush(danger ? Color.FromRgb(213, 76, 85) : ink), VerticalAlignment = VerticalAlignment.Center });
            button.Content = row;
            // A custom template of a rounded Border whose background is bound to the button's
            // Background, so the hover brush set in MouseEnter is what gets drawn.
            var template = new FrameworkElementFactory(typeof(Border));
            template.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            template.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            template.AppendChild(presenter);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = template };
            Brush normal = Brushes.Transparent;
            Brush selected = new SolidColorBrush(hover);
            button.MouseEnter += (_, _) => button.Background = selected;
            button.MouseLeave += (_, _) => button.Background = normal;
            // Defer the action until the popup is hidden so dialogs opened by it
            // are not attached to the popup window.
            button.Click += (_, _) =>
            {
                Hide();
                // Background priority lets the Hide finish before the action runs.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { action(); }
                    catch (Exception ex)
                    {
                        try
                        {
                            Directory.CreateDirectory(AppPaths.DataFolder);
                            // The round-trip "O" timestamp and the full exception text go to the
                            // log; the user sees only a generic warning.
                            File.AppendAllText(AppPaths.LogFile, DateTime.Now.ToString("O") + " Tray action failed: " + ex + Environment.NewLine);
                        }
                        catch { }
                        MessageBox.Show("اجرای فرمان با خطا مواجه شد.", "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    finally { if (IsLoaded) Close(); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            };
            stack.Children.Add(button);
        }
    }

    private void PlaceNearTray()
    {
        // WPF Left/Top are device-independent. The cursor sits on the tray icon, so
        // convert the physical monitor work area before using it for placement.
        var cursor = WinFormsCursor.Position;
        var work = WinFormsScreen.FromPoint(cursor).WorkingArea;
        var scale = VisualTreeHelper.GetDpi(this);
        double physicalWidth = ActualWidth * scale.DpiScaleX;
        double physicalHeight = ActualHeight * scale.DpiScaleY;
        // Math.Max keeps the upper bound at or above the lower one so that Clamp never throws when
        // the popup is larger than the work area. For example, with the cursor at (1900,1060),
        // scale 1.5, a 1920×1040 work area and a 340×300 popup, the physical size is 510×450, x =
        // min(1414, 1410) = 1410 and y = min(598, 590) = 590.
        double x = Math.Clamp(cursor.X - physicalWidth + 24, work.Left, Math.Max(work.Left, work.Right - physicalWidth));
        double y = Math.Clamp(cursor.Y - physicalHeight - 12, work.Top, Math.Max(work.Top, work.Bottom - physicalHeight));
        // Converted back to device-independent units; in the example, Left = 940 and Top ≈ 393.3.
        Left = x / scale.DpiScaleX;
        Top = y / scale.DpiScaleY;
    }
}

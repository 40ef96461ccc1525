/*
 * Builds the receiver's main window in code. It has a right-to-left panel of settings checkboxes,
 * two buttons that call back into App, a device list and a received-documents list. Each checkbox
 * writes its flag into the shared ReceiverSettings and saves it on every click. Device rows are
 * keyed by address. A row shows the user's alias from DeviceAliases if one is set, otherwise the
 * name the device reported, otherwise the bare address. When minimize-to-tray is on, closing hides
 * the window unless App is already exiting; a real close ends the app.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InvoiceGoReceiver;

internal sealed class MainWindow : Window
{
    private readonly App app;
    private readonly ReceiverSettings settings;
    private readonly StackPanel files = new();
    private readonly StackPanel devices = new();
    /// <summary>
    /// The only place errors appear inside the window. Each message replaces the previous one.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(102, 116, 137)) };
    // Per address: the name the device reported and the line that shows it.
    private readonly Dictionary<string, (string Reported, TextBlock Label)> deviceRows = new();

    public MainWindow(App app, ReceiverSettings settings)
    {
        this.app = app;
        this.settings = settings;
        Title = "فاکتور بازرگانی";
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        Windows11Chrome.Apply(this);

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "مرکز دریافت اسناد تجاری", FontSize = 19, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = $"آماده دریافت روی درگاه {TransferServer.Port} با نام {Environment.MachineName}",
            FontSize = 13.5,
            Margin = new Thickness(0, 6, 0, 6)
        });
        panel.Children.Add(status);

        Heading(panel, "تنظیمات");
        Setting(panel, "اجرا هنگام ورود به ویندوز", settings.StartWithWindows, on =>
        {
            settings.StartWithWindows = on;
            // The flag is set first because ApplyStartWithWindows reads it from settings.
            // Setting's click handler then saves.
            app.ApplyStartWithWindows();
        });
        Setting(panel, "باز کردن سند پس از دریافت", settings.OpenAfterReceive, on => settings.OpenAfterReceive = on);
        Setting(panel, "رفتن به کنار ساعت هنگام بستن", settings.MinimizeToTray, on => settings.MinimizeToTray = on);
        Setting(panel, "حالت تیره", settings.DarkMode, on =>
        {
            settings.DarkMode = on;
            ThemeManager.Set(on, this);
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(ActionButton("باز کردن پوشه اسناد", app.OpenDocuments));
        actions.Children.Add(ActionButton("بررسی به‌روزرسانی", app.CheckUpdates));
        panel.Children.Add(actions);

        Heading(panel, "دستگاه‌ها");
        panel.Children.Add(devices);
        Heading(panel, "اسناد دریافت‌شده");
        panel.Children.Add(files);

        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Applies the saved theme once the visual tree exists. Rows added before this point get
        // the theme here, later ones through Recolor.
        Loaded += (_, _) => ThemeManager.Set(settings.DarkMode, this);
        Closing += (_, e) =>
        {
            // During ExitApp, Exiting is already true, so the close goes through instead of
            // becoming a hide.
            if (settings.MinimizeToTray && !app.Exiting)
            {
                e.Cancel = true;
                Hide();
            }
        };
        // With minimize-to-tray off, closing the window ends the app. During exit this second
        // ExitApp call returns at once.
        Closed += (_, _) => app.ExitApp();
    }

    public void ShowStatus(string message) => status.Text = message;

    public void AddFile(string path, string address)
    {
        // Index 0 puts the newest document first. The device name is fixed when the row is made,
        // so a later rename does not change existing document rows.
        files.Children.Insert(0, new TextBlock
        {
            Text = $"{Path.GetFileName(path)} — {DisplayName(address)}",
            ToolTip = path,
            FontSize = 13.5,
            Margin = new Thickness(0, 3, 0, 3)
        });
        Recolor();
    }

    public void AddDevice(string address, string reported)
    {
        // For a known address, the reported name is replaced only by a non-empty one. For example,
        // a DeviceSeen after a device was identified as "Galaxy S21" keeps "Galaxy S21".
        if (deviceRows.TryGetValue(address, out var row))
        {
            if (reported.Length > 0) deviceRows[address] = (reported, row.Label);
        }
        else
        {
            var label = new TextBlock { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
            var rename = new Button { Content = "نام‌گذاری", MinWidth = 90, Height = 32 };
            rename.Click += (_, _) =>
            {
                // The prompt starts with the current name. Null means the user cancelled. An empty
                // answer reaches DeviceAliases.Set, which clears the alias so the reported name
                // shows again.
                var name = PersianDialog.Prompt(this, "نام دستگاه", $"نامی برای دستگاه {address} بنویسید.", CurrentName(address));
                if (name == null) return;
                DeviceAliases.Set(address, name);
                Refresh(address);
            };
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            DockPanel.SetDock(rename, Dock.Left);
            line.Children.Add(rename);
            // As the last child, the label fills the space the docked button leaves.
            line.Children.Add(label);
            devices.Children.Add(line);
            deviceRows[address] = (reported, label);
            Recolor();
        }
        // Runs for both new and existing rows, so the label picks up any changed reported name.
        Refresh(address);
    }

    private string CurrentName(string address)
    {
        string alias = DeviceAliases.Get(address);
        // The alias wins over the reported name. With neither, the result is "", which DisplayName
        // turns into the address.
        return alias.Length > 0 ? alias : deviceRows.TryGetValue(address, out var row) ? row.Reported : "";
    }

    private string DisplayName(string address)
    {
        string name = CurrentName(address);
        return name.Length > 0 ? name : address;
    }

    private void Refresh(string address)
    {
        // The indexer needs an existing row, and every caller runs after AddDevice has stored one.
        deviceRows[address].Label.Text = $"{DisplayName(address)} ({address})";
    }

    // Rows added after the window loaded take the current theme too.
    private void Recolor()
    {
        // Before the window loads, the Loaded handler themes everything. After that, UpdateLayout
        // runs first so the new row is laid out when ThemeManager.Apply runs.
        if (!IsLoaded) return;
        UpdateLayout();
        ThemeManager.Apply(this);
    }

    private static void Heading(Panel panel, string text)
    {
        panel.Children.Add(new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 6) });
    }

    private void Setting(Panel panel, string caption, bool value, Action<bool> change)
    {
        var check = new CheckBox { Content = caption, IsChecked = value, FontSize = 13.5, Margin = new Thickness(0, 4, 0, 4) };
        check.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, so only an explicit true counts as on.
            change(check.IsChecked == true);
            settings.Save();
        };
        panel.Children.Add(check);
    }

    private static Button ActionButton(string caption, Action action)
    {
        var button = new Button { Content = caption, MinWidth = 150, Height = 38, Margin = new Thickness(0, 0, 8, 0) };
        button.Click += (_, _) => action();
        return button;
    }
}

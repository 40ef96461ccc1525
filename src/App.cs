/*
 * Runs the receiver as a tray-resident WPF program. Startup loads the settings, syncs the Windows
 * Run entry, shows the main window, and wires each TransferServer event so its work reaches the
 * window through Dispatcher.BeginInvoke. It then starts the server and only after that adds the
 * tray icon. Shutdown is explicit. ExitApp is the one path that disposes the server and tray and
 * ends the process, and a flag keeps its second call from doing anything. Errors go to a log file
 * and to the window's status line.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace InvoiceGoReceiver;

internal sealed class App : Application
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "InvoiceGoReceiver";
    /// <summary>
    /// Loaded when App is constructed, before OnStartup. MainWindow gets the same instance, changes
    /// its flags and saves it, so App always reads the current values.
    /// </summary>
    private readonly ReceiverSettings settings = ReceiverSettings.Load();
    private readonly TransferServer server = new();
    /// <summary>
    /// Assigned in OnStartup before any event handler or tray action can use it.
    /// </summary>
    private MainWindow window = null!;
    private WinFormsNotifyIcon? tray;

    /// <summary>
    /// MainWindow's Closing handler reads this so that a close during exit is not turned into a
    /// hide.
    /// </summary>
    public bool Exiting { get; private set; }

    // Dialogs are owned by the main window only while it is on screen.
    private Window? DialogOwner => window.IsVisible ? window : null;

    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hiding the main window to the tray, or closing a tray popup, must not end the process.
        // Only the Shutdown call in ExitApp does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Rewrites the Run entry at every start, so it holds the path of the executable that is
        // running now.
        ApplyStartWithWindows();
        window = new MainWindow(this, settings);
        window.Show();

        // Handlers are attached before Start, so nothing the server raises is missed.
        server.FileReceived += (path, device) => Dispatcher.BeginInvoke(() =>
        {
            window.AddFile(path, device);
            // The setting is read per file, so toggling it takes effect from the next document.
            if (settings.OpenAfterReceive) Open(path);
        });
        // An empty reported name adds the row without replacing a name the device already
        // reported.
        server.DeviceSeen += address => Dispatcher.BeginInvoke(() => window.AddDevice(address, ""));
        server.DeviceIdentified += (address, name) => Dispatcher.BeginInvoke(() => window.AddDevice(address, name));
        server.Error += message => Dispatcher.BeginInvoke(() => ReportError(message));
        try
        {
            server.Start();
        }
        catch (Exception ex)
        {
            // The tray icon does not exist yet, so ExitApp's tray?.Dispose does nothing here.
            Log("Start failed: " + ex.Message);
            PersianDialog.Info(DialogOwner, $"درگاه {TransferServer.Port} یا {TransferServer.DiscoveryPort} در اختیار برنامه دیگری است و دریافت اسناد ممکن نیست.", "خطا");
            ExitApp();
            return;
        }

        tray = new WinFormsNotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "فاکتور بازرگانی", Visible = true };
        tray.MouseUp += (_, args) =>
        {
            // Each right click builds a new popup with the current theme and the four actions.
            if (args.Button == WinFormsMouseButtons.Right)
                new TrayPopup(ThemeManager.IsDark, ShowMain, OpenDocuments, CheckUpdates, ExitApp).Show();
            else if (args.Button == WinFormsMouseButtons.Left)
                ShowMain();
        };
    }

    public void ShowMain()
    {
        window.Show();
        // Show alone leaves a minimized window minimized, so its state is restored before
        // Activate.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void OpenDocuments()
    {
        // The folder is created first, so Explorer opens it even before any document has arrived.
        Directory.CreateDirectory(AppPaths.RootFolder);
        Process.Start("explorer.exe", "\"" + AppPaths.RootFolder + "\"");
    }

    public async void CheckUpdates()
    {
        // Every step (check, prompt, download, launch) is inside the try. Any failure is logged in
        // full and shown, and the app keeps running.
        try
        {
            var update = await UpdateChecker.CheckAsync();
            if (update == null)
            {
                PersianDialog.Info(DialogOwner, "شما از جدیدترین نسخه برنامه استفاده می‌کنید.", "به‌روزرسانی");
                return;
            }
            if (!PersianDialog.Confirm(DialogOwner, $"نسخه {update.Version} آماده است. دریافت و نصب شود؟", "به‌روزرسانی")) return;
            var installer = await UpdateChecker.DownloadInstallerAsync(update);
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            // Reached only if Process.Start returned without throwing.
            ExitApp();
        }
        catch (Exception ex)
        {
            Log("Update failed: " + ex);
            PersianDialog.Info(DialogOwner, "به‌روزرسانی انجام نشد. نسخه تازه را از این نشانی دریافت کنید:\n" + UpdateChecker.ReleasesPage, "خطا");
        }
    }

    public void ExitApp()
    {
        // Shutdown closes the main window, whose Closed handler calls ExitApp again. This flag
        // makes that second call return at once.
        if (Exiting) return;
        Exiting = true;
        server.Dispose();
        tray?.Dispose();
        Shutdown();
    }

    public void ApplyStartWithWindows()
    {
        // CreateSubKey opens the key or creates it. Removing a value that is not there is a no-op
        // because throwOnMissingValue is false.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (settings.StartWithWindows) key.SetValue(RunValue, "\"" + Environment.ProcessPath + "\"");
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    private void Open(string path)
    {
        // Shell execution hands the document to whatever program Windows has associated with its
        // type.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { ReportError(ex.Message); }
    }

    private void ReportError(string message)
    {
        Log(message);
        window.ShowStatus(message);
    }

    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataFolder);
            // Lines are stamped in local time. Any failure to write is swallowed, so logging never
            // throws into its caller.
            File.AppendAllText(AppPaths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { }
    }
}

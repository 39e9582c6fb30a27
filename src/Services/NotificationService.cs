using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Windows.AppNotifications;

namespace LosslessExtract.Services;

/// <summary>
/// App notifications (Windows App SDK). Registering makes a click on one of this app's notifications
/// come back to the running process, which then brings its window forward.
/// </summary>
public static class NotificationService
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    /// <summary>The handler is attached before Register, as the Windows App SDK requires.</summary>
    public static void RegisterActivationHandler()
    {
        AppNotificationManager manager = AppNotificationManager.Default;
        manager.NotificationInvoked += OnNotificationInvoked;
        manager.Register();
    }

    private static void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        nint hwnd = Process.GetCurrentProcess().MainWindowHandle;
        if (hwnd == 0)
        {
            return;
        }
        // Only a minimised window is restored, so a maximised one keeps its size.
        if (IsIconic(hwnd))
        {
            ShowWindow(hwnd, SW_RESTORE);
        }
        SetForegroundWindow(hwnd);
    }
}

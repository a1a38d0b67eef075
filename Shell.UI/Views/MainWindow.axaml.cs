using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Shell.UI.Services;

namespace Shell.UI.Views;

public partial class MainWindow : Window
{
    private bool _forceClose = false;

    public MainWindow()
    {
        InitializeComponent();
        
        // Wire up tray icon events
        TrayIconService.Instance.Initialize(this);
        TrayIconService.Instance.ShowWindowRequested += OnShowWindowRequested;
        TrayIconService.Instance.ExitRequested += OnExitRequested;
    }
    
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // If forcing close (from tray Exit), allow the close
        if (_forceClose)
        {
            base.OnClosing(e);
            return;
        }
        
        if (SettingsService.Instance.MinimizeToTray)
        {
            // Cancel close and minimize to tray instead
            e.Cancel = true;
            // Hide runs before Show on the tray icon so the app is never left with neither
            // visible.
            MinimizeToTray();
        }
        else
        {
            base.OnClosing(e);
        }
    }
    
    public void MinimizeToTray()
    {
        // Hiding without a ready tray icon would leave no way back to the window.
        if (!TrayIconService.Instance.IsReady)
        {
            // If tray isn't ready, just minimize normally
            WindowState = WindowState.Minimized;
            return;
        }
        
        Hide();
        TrayIconService.Instance.Show();
        TrayIconService.Instance.ShowNotification("MCP Shell", "Application minimized to system tray");
    }
    
    public void RestoreFromTray()
    {
        // The tray icon is hidden again on restore, so it appears only while the window is hidden.
        TrayIconService.Instance.Hide();
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }
    
    private void OnShowWindowRequested(object? sender, EventArgs e)
    {
        // Tray events may arrive off the UI thread; window calls must be marshalled onto it.
        Dispatcher.UIThread.Post(() => RestoreFromTray());
    }
    
    private void OnExitRequested(object? sender, EventArgs e)
    {
        // Called from tray menu Exit - need to allow window to close
        Dispatcher.UIThread.Post(() => ForceClose());
    }
    
    public void ForceClose()
    {
        _forceClose = true;
        // Disposing the tray before Close means a failed close cannot fall back to the tray;
        // _forceClose stays set, so any later close goes through unconditionally.
        TrayIconService.Instance.Dispose();
        Close();
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Shell.UI.Services;

/// <summary>
/// Service for managing system tray icon and notifications
/// </summary>
public class TrayIconService : IDisposable
{
    private static readonly Lazy<TrayIconService> _instance = new(() => new TrayIconService());
    public static TrayIconService Instance => _instance.Value;

    private TrayIcon? _trayIcon;
    private NativeMenu? _trayMenu;
    private bool _isInitialized;

    /// <summary>
    /// Event raised when user requests to show the window
    /// </summary>
    public event EventHandler? ShowWindowRequested;

    /// <summary>
    /// Event raised when user requests exit
    /// </summary>
    public event EventHandler? ExitRequested;

    private TrayIconService() { }

    /// <summary>
    /// Initialize tray icon with menu
    /// </summary>
    public void Initialize(Window mainWindow)
    {
        // Repeat calls are no-ops once setup succeeds; after a failure the flag stays false, so a
        // later call retries.
        if (_isInitialized) return;

        try
        {
            // Create context menu
            _trayMenu = new NativeMenu();
            
            var showItem = new NativeMenuItem("Show MCP Shell");
            showItem.Click += (_, _) => ShowWindowRequested?.Invoke(this, EventArgs.Empty);
            _trayMenu.Add(showItem);
            
            _trayMenu.Add(new NativeMenuItemSeparator());
            
            var exitItem = new NativeMenuItem("Exit");
            exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
            _trayMenu.Add(exitItem);

            // Load icon from resources
            var iconUri = new Uri("avares://Shell.UI/Assets/tray-icon.png");
            // WindowIcon copies the image, so the stream is disposed once it is built.
            using var iconStream = AssetLoader.Open(iconUri);
            var icon = new WindowIcon(iconStream);

            // Create tray icon
            _trayIcon = new TrayIcon
            {
                Icon = icon,
                ToolTipText = "MCP Shell - BrileNo AI",
                Menu = _trayMenu,
                IsVisible = false
            };

            // A left click raises the same event as the menu's show item, so both paths need only
            // one handler.
            _trayIcon.Clicked += (_, _) => ShowWindowRequested?.Invoke(this, EventArgs.Empty);

            _isInitialized = true;
        }
        catch (Exception)
        {
            // Silently fail - tray is optional
        }
    }

    /// <summary>
    /// Show the tray icon
    /// </summary>
    public void Show()
    {
        // Before a successful Initialize, and after Dispose, this and Hide do nothing.
        if (_trayIcon != null)
        {
            _trayIcon.IsVisible = true;
        }
    }

    /// <summary>
    /// Hide the tray icon
    /// </summary>
    public void Hide()
    {
        if (_trayIcon != null)
        {
            _trayIcon.IsVisible = false;
        }
    }

    /// <summary>
    /// Whether tray is available and ready
    /// </summary>
    public bool IsReady => _isInitialized && _trayIcon != null;

    /// <summary>
    /// Show a notification from tray
    /// </summary>
    public void ShowNotification(string title, string message)
    {
        // Respects the user's notification setting read fresh on each call, so changes apply
        // without restarting.
        if (!SettingsService.Instance.ShowNotifications) return;
        
        try
        {
            if (_trayIcon != null)
            {
                // The notification is shown by replacing the tooltip text; it stays there until
                // something sets the tooltip again.
                _trayIcon.ToolTipText = $"{title}: {message}";
            }
        }
        catch (Exception)
        {
            // Silently fail
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // Dispose clears the initialized flag, so Initialize can build a new icon on this same
        // singleton afterwards.
        _trayIcon?.Dispose();
        _trayIcon = null;
        _isInitialized = false;
    }
}

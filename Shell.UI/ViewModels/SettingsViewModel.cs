using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Shell.UI.Services;

namespace Shell.UI.ViewModels;

/// <summary>
/// Settings view model
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Shared singleton, so values written here are the same ones other screens read.
    /// </summary>
    private readonly SettingsService _settingsService;

    [ObservableProperty]
    private string _machineId = "FENLEDEX-XXXX-XXXX-XXXX";

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _minimizeToTray;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private bool _showNotifications;

    [ObservableProperty]
    private int _connectionTimeout;

    [ObservableProperty]
    private int _maxRetries;

    [ObservableProperty]
    private bool _autoReconnect;

    [ObservableProperty]
    private string _currentVersion = "1.0.1";

    [ObservableProperty]
    private string _latestVersion = "1.0.1";

    public SettingsViewModel()
    {
        _settingsService = SettingsService.Instance;
        LoadSettings();
    }

    private void LoadSettings()
    {
        // Machine ID
        // The ID shown to the user comes from the MCP fingerprint, not from the fingerprint that
        // ChallengeResponseAuth computes for itself.
        MachineId = FormatMachineId(McpService.Instance.MachineFingerprint);

        // Load from settings
        StartWithWindows = _settingsService.StartWithWindows;
        MinimizeToTray = _settingsService.MinimizeToTray;
        StartMinimized = _settingsService.StartMinimized;
        ShowNotifications = _settingsService.ShowNotifications;
        ConnectionTimeout = _settingsService.ConnectionTimeout;
        MaxRetries = _settingsService.MaxRetries;
        AutoReconnect = _settingsService.AutoReconnect;
    }

    private string FormatMachineId(string fingerprint)
    {
        // Only the first 12 characters are used, yet 16 are required, so a fingerprint of 12 to 15
        // characters still shows the placeholder.
        if (string.IsNullOrEmpty(fingerprint) || fingerprint.Length < 16)
        {
            return "FENLEDEX-XXXX-XXXX-XXXX";
        }

        // Format as FENLEDEX-XXXX-XXXX-XXXX
        return $"FENLEDEX-{fingerprint.Substring(0, 4).ToUpper()}-{fingerprint.Substring(4, 4).ToUpper()}-{fingerprint.Substring(8, 4).ToUpper()}";
    }

    /// <summary>
    /// Called only when the value actually changes, and loading settings in the constructor also
    /// triggers it, so the Run key is rewritten each time the view model is created.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        _settingsService.StartWithWindows = value;

        // Windows registry operation
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            UpdateWindowsStartup(value);
        }
    }

    private void UpdateWindowsStartup(bool enable)
    {
        try
        {
            // ProcessPath can be null when the host cannot tell which executable it is, so the
            // main module path is tried next.
            var exePath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
            {
                return;
            }

            // The key is opened writable under HKCU, so no admin rights are needed, and only this
            // user's logon is affected.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

            if (key == null)
            {
                return;
            }

            if (enable)
            {
                // The path is quoted so that a path with spaces starts as one executable.
                key.SetValue("TalteLor", $"\"{exePath}\"");
            }
            else
            {
                // Passing false means deleting a value that does not exist does not throw.
                key.DeleteValue("TalteLor", false);
            }
        }
        catch
        {
            // Handle permission errors gracefully
        }
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        _settingsService.MinimizeToTray = value;
    }

    partial void OnStartMinimizedChanged(bool value)
    {
        _settingsService.StartMinimized = value;
    }

    partial void OnShowNotificationsChanged(bool value)
    {
        _settingsService.ShowNotifications = value;
    }

    partial void OnConnectionTimeoutChanged(int value)
    {
        _settingsService.ConnectionTimeout = value;
    }

    partial void OnMaxRetriesChanged(int value)
    {
        _settingsService.MaxRetries = value;
    }

    partial void OnAutoReconnectChanged(bool value)
    {
        _settingsService.AutoReconnect = value;
    }

    [RelayCommand]
    private async Task CopyMachineIdAsync()
    {
        try
        {
            // The clipboard belongs to a TopLevel, so it exists only with a desktop lifetime and
            // an open main window; otherwise nothing is copied.
            var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(MachineId);
            }
        }
        catch
        {
            // Ignore clipboard errors
        }
    }

    [RelayCommand]
    private void CheckForUpdates()
    {
        // For now, just show that we're up to date
        LatestVersion = CurrentVersion;
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        var logsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalteLor",
            "Logs");

        // The folder is created first so the shell always has something to open, even before any
        // log exists.
        if (!Directory.Exists(logsPath))
        {
            Directory.CreateDirectory(logsPath);
        }

        try
        {
            // UseShellExecute is required to open a folder with the system file browser; without
            // it the path would be run as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = logsPath,
                UseShellExecute = true
            });
        }
        catch
        {
            // Handle error
        }
    }
}

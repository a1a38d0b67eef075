/*
 * Keeps one process-wide copy of the settings, loaded from a JSON file in a folder under the
 * user's local application data when first used. Each convenience property changes the in-memory
 * object and then calls Save, so every setter costs a full rewrite of the file. Read and write
 * errors are swallowed: a missing or unreadable file yields defaults, and a failed save changes
 * only memory.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Shell.UI.Services;

/// <summary>
/// Service for loading and saving Shell settings
/// </summary>
public class SettingsService
{
    /// <summary>
    /// Lazy makes construction happen once, even under concurrent first access. The folder creation
    /// and file load below run on the first read of Instance.
    /// </summary>
    private static readonly Lazy<SettingsService> _instance = new(() => new SettingsService());
    public static SettingsService Instance => _instance.Value;

    private readonly object _lock = new();
    private readonly string _settingsPath;
    private AppSettings _settings;

    private SettingsService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var shellAppData = Path.Combine(appData, "BrileNoAI");
        // Nothing here is caught, so a failure to create the folder surfaces from the first access
        // to Instance.
        if (!Directory.Exists(shellAppData)) Directory.CreateDirectory(shellAppData);
        _settingsPath = Path.Combine(shellAppData, "settings.json");
        _settings = LoadFromDisk();
    }

    /// <summary>
    /// Current settings instance
    /// </summary>
    public AppSettings Settings => _settings;

    /// <summary>
    /// Load settings from disk
    /// </summary>
    private AppSettings LoadFromDisk()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                // Names are matched case-sensitively with the defaults, which fits the PascalCase
                // keys that Save writes. A JSON null yields defaults, and a section absent from
                // the file keeps its initializer values.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            // If there's an error reading, use defaults
        }
        return new AppSettings();
    }

    /// <summary>
    /// Save settings to disk
    /// </summary>
    public void Save()
    {
        // The lock keeps two concurrent saves from writing the file at once.
        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);
            }
            catch
            {
                // Ignore errors saving settings
            }
        }
    }

    /// <summary>
    /// Update a specific setting
    /// </summary>
    public bool StartWithWindows
    {
        get => _settings.Startup.StartWithWindows;
        // For example, setting this to false updates the Startup section and rewrites the whole
        // file.
        set { _settings.Startup.StartWithWindows = value; Save(); }
    }

    public bool MinimizeToTray
    {
        get => _settings.Startup.MinimizeToTray;
        set { _settings.Startup.MinimizeToTray = value; Save(); }
    }

    public bool StartMinimized
    {
        get => _settings.Startup.StartMinimized;
        set { _settings.Startup.StartMinimized = value; Save(); }
    }

    public bool ShowNotifications
    {
        get => _settings.Startup.ShowNotifications;
        set { _settings.Startup.ShowNotifications = value; Save(); }
    }

    public int ConnectionTimeout
    {
        get => _settings.Connection.Timeout;
        set { _settings.Connection.Timeout = value; Save(); }
    }

    public int MaxRetries
    {
        get => _settings.Connection.MaxRetries;
        set { _settings.Connection.MaxRetries = value; Save(); }
    }

    public bool AutoReconnect
    {
        get => _settings.Connection.AutoReconnect;
        set { _settings.Connection.AutoReconnect = value; Save(); }
    }
}

/// <summary>
/// Application settings model
/// </summary>
public class AppSettings
{
    public StartupSettings Startup { get; set; } = new();
    public ConnectionSettings Connection { get; set; } = new();
}

/// <summary>
/// Startup and tray settings model
/// </summary>
public class StartupSettings
{
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool ShowNotifications { get; set; } = true;
}

/// <summary>
/// Connection settings model
/// </summary>
public class ConnectionSettings
{
    public int Timeout { get; set; } = 30;
    public int MaxRetries { get; set; } = 3;
    public bool AutoReconnect { get; set; } = true;
}

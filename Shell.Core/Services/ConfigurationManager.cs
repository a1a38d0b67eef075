/*
 * Keeps the shell's settings as one JSON document, settings.json, in a config directory, and keeps
 * typed per-plugin configs as separate files beside it. GetSettings loads settings.json once and
 * caches the object. Every later read or change of settings, plugin entries and key/value pairs
 * then works on that one shared instance under _lock. SaveSettingsAsync replaces the cache and
 * writes the file one save at a time, while Set changes only the cache until a save. The typed
 * per-plugin files bypass the cache and are read and written directly, and writes raise
 * ConfigurationChanged once the change is made.
 */
using System.Text.Json;
using Shell.Core.Interfaces;
using Shell.Core.Models;

namespace Shell.Core.Services;

/// <summary>
/// Manages shell and plugin configurations.
/// Stores configurations as JSON files in the config directory.
/// </summary>
public class ConfigurationManager : IConfigurationService
{
    private readonly string _configDirectory;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Null until the first GetSettings or save. After that it is the single instance handed to
    /// every caller, so an object a caller holds sees later Set and plugin changes.
    /// </summary>
    private ShellSettings? _cachedSettings;
    /// <summary>
    /// Shared by settings, typed configs and Values entries, so property names are camelCase and
    /// indented in every file this class writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    /// <summary>
    /// Creates a new configuration manager.
    /// </summary>
    /// <param name="configDirectory">Directory for configuration files.</param>
    public ConfigurationManager(string configDirectory)
    {
        _configDirectory = configDirectory;
        _settingsFilePath = Path.Combine(configDirectory, "settings.json");
        
        // The write methods call this again before writing, so a directory removed after
        // construction is recreated.
        EnsureDirectoryExists();
    }

    #region IConfigurationService Implementation

    /// <inheritdoc />
    public ShellSettings GetSettings()
    {
        // _lock is declared further down, but field initializers run before the constructor body,
        // so it exists before any call.
        lock (_lock)
        {
            if (_cachedSettings != null)
                return _cachedSettings;

            // A missing file yields default settings without creating the file; nothing is written
            // until a save.
            if (File.Exists(_settingsFilePath))
            {
                try
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    // Deserialize returns null for a file containing the JSON literal null; the
                    // ??= below turns that into defaults too.
                    _cachedSettings = JsonSerializer.Deserialize<ShellSettings>(json, JsonOptions);
                }
                catch (JsonException)
                {
                    // Corrupted file, create new settings; a file that can't be read is not
                    // replaced by defaults, its error reaches the caller
                }
            }

            // Reached for a missing file, corrupt JSON or a null result, so the cache is never
            // left null after this call.
            _cachedSettings ??= new ShellSettings();
            return _cachedSettings;
        }
    }

    private readonly object _lock = new();
    /// <summary>
    /// A semaphore rather than lock, because the file write is awaited and a lock block cannot
    /// contain an await.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <inheritdoc />
    public async Task SaveSettingsAsync(ShellSettings settings)
    {
        // One save at a time, each writing what the settings hold when its turn comes
        await _writeLock.WaitAsync();
        try
        {
            string json;
            // Serialising under _lock takes a consistent snapshot against concurrent Set or plugin
            // edits on the same object; the slow file write runs outside it.
            lock (_lock)
            {
                _cachedSettings = settings;
                json = JsonSerializer.Serialize(settings, JsonOptions);
            }

            EnsureDirectoryExists();
            await File.WriteAllTextAsync(_settingsFilePath, json);
        }
        finally
        {
            _writeLock.Release();
        }
        
        // Raised after the semaphore is released, so a handler that saves again does not wait on
        // it.
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { IsShellSettings = true });
    }

    /// <inheritdoc />
    public McpConfiguration? GetPluginConfiguration(string pluginId)
    {
        // GetSettings releases _lock before returning, so the lookup locks again because another
        // thread may be editing PluginConfigs.
        var settings = GetSettings();
        lock (_lock)
        {
            return settings.PluginConfigs.TryGetValue(pluginId, out var config) ? config : null;
        }
    }

    /// <inheritdoc />
    public async Task SavePluginConfigurationAsync(string pluginId, McpConfiguration config)
    {
        var settings = GetSettings();
        lock (_lock)
        {
            settings.PluginConfigs[pluginId] = config;
        }
        await SaveSettingsAsync(settings);
        
        // Listeners see two events: IsShellSettings from SaveSettingsAsync, then this one with the
        // plugin id.
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { PluginId = pluginId });
    }

    /// <inheritdoc />
    public T? GetTypedConfiguration<T>(string pluginId) where T : class
    {
        // Typed configs live in their own file, not in PluginConfigs, so this never touches the
        // cached settings.
        var configPath = GetPluginConfigPath(pluginId);
        
        if (!File.Exists(configPath))
            return null;

        try
        {
            var json = File.ReadAllText(configPath);
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch
        {
            // Unreadable files and JSON that does not fit T give null, the same as a missing file.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SaveTypedConfigurationAsync<T>(string pluginId, T config) where T : class
    {
        EnsureDirectoryExists();
        
        var configPath = GetPluginConfigPath(pluginId);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        await File.WriteAllTextAsync(configPath, json);
        
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { PluginId = pluginId });
    }

    /// <inheritdoc />
    public async Task ResetPluginConfigurationAsync(string pluginId)
    {
        var settings = GetSettings();
        lock (_lock)
        {
            settings.PluginConfigs.Remove(pluginId);
        }
        // The settings entry is removed and saved before the typed file is deleted, so the plugin
        // is reset in both stores.
        await SaveSettingsAsync(settings);
        
        var configPath = GetPluginConfigPath(pluginId);
        if (File.Exists(configPath))
        {
            File.Delete(configPath);
        }
        
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { PluginId = pluginId });
    }

    /// <inheritdoc />
    public T? Get<T>(string key, T? defaultValue = default)
    {
        var values = GetSettings().Values;
        lock (_lock)
        {
            // Values may be null in loaded settings. Entries are kept as JsonElement and
            // deserialised on each call, e.g. Set("zoom", 1.5) then Get<double>("zoom") gives 1.5,
            // and a missing key gives defaultValue.
            return values != null && values.TryGetValue(key, out var value)
                ? value.Deserialize<T>(JsonOptions)
                : defaultValue;
        }
    }

    /// <inheritdoc />
    public void Set<T>(string key, T value)
    {
        var settings = GetSettings();
        lock (_lock)
        {
            settings.Values ??= new Dictionary<string, JsonElement>();
            settings.Values[key] = JsonSerializer.SerializeToElement(value, JsonOptions);
        }

        // Only the cache changes here; the value reaches settings.json at the next SaveAsync or
        // SaveSettingsAsync.
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { IsShellSettings = true });
    }

    /// <inheritdoc />
    public T? GetPluginConfig<T>(string pluginId) where T : new()
    {
        var configPath = GetPluginConfigPath(pluginId);

        if (!File.Exists(configPath))
            return new T();

        try
        {
            // Unlike GetTypedConfiguration, this returns a new T for a missing file, a read or
            // parse error, or a file holding null.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(configPath), JsonOptions) ?? new T();
        }
        catch
        {
            return new T();
        }
    }

    /// <inheritdoc />
    public void SavePluginConfig<T>(string pluginId, T config)
    {
        EnsureDirectoryExists();
        // Writes synchronously to the same file SaveTypedConfigurationAsync uses.
        File.WriteAllText(GetPluginConfigPath(pluginId), JsonSerializer.Serialize(config, JsonOptions));

        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { PluginId = pluginId });
    }

    /// <inheritdoc />
    public Task SaveAsync() => SaveSettingsAsync(GetSettings());

    #endregion

    #region Private Methods

    private string GetPluginConfigPath(string pluginId)
    {
        // The id goes into the file name verbatim, e.g. "notes" gives
        // "<configDirectory>/notes.config.json".
        return Path.Combine(_configDirectory, $"{pluginId}.config.json");
    }

    private void EnsureDirectoryExists()
    {
        if (!Directory.Exists(_configDirectory))
        {
            Directory.CreateDirectory(_configDirectory);
        }
    }

    #endregion
}

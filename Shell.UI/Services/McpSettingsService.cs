using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Shell.UI.Services;

/// <summary>
/// Keeps the user's choice of enabled MCPs and disabled tools in mcp-settings.json beside the
/// Shell settings, so that it survives a restart
/// </summary>
public class McpSettingsService
{
    private static readonly Lazy<McpSettingsService> _instance = new(() => new McpSettingsService());
    public static McpSettingsService Instance => _instance.Value;

    private readonly object _lock = new();
    private readonly string _settingsPath;
    private readonly Dictionary<string, McpState> _states;

    private McpSettingsService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var shellAppData = Path.Combine(appData, "BrileNoAI");
        Directory.CreateDirectory(shellAppData);
        _settingsPath = Path.Combine(shellAppData, "mcp-settings.json");
        _states = LoadFromDisk();
    }

    /// <summary>
    /// Saved state of an MCP; one never saved is enabled with all tools on
    /// </summary>
    public McpState GetMcpState(string mcpId)
    {
        lock (_lock)
        {
            return _states.TryGetValue(mcpId, out var state) ? state : new McpState();
        }
    }

    public void SetMcpEnabled(string mcpId, bool enabled)
    {
        Update(mcpId, state => state.Enabled = enabled);
    }

    public void SetToolEnabled(string mcpId, string toolName, bool enabled)
    {
        Update(mcpId, state =>
        {
            if (enabled)
                state.DisabledTools.Remove(toolName);
            else
                state.DisabledTools.Add(toolName);
        });
    }

    private void Update(string mcpId, Action<McpState> change)
    {
        lock (_lock)
        {
            if (!_states.TryGetValue(mcpId, out var state))
                _states[mcpId] = state = new McpState();
            change(state);

            try
            {
                var json = JsonSerializer.Serialize(_states, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);
            }
            catch
            {
                // Ignore errors saving settings, as SettingsService does
            }
        }
    }

    private Dictionary<string, McpState> LoadFromDisk()
    {
        try
        {
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<Dictionary<string, McpState>>(File.ReadAllText(_settingsPath)) ?? new();
        }
        catch
        {
            // If there's an error reading, use defaults
        }
        return new();
    }
}

/// <summary>
/// Saved state of one MCP
/// </summary>
public class McpState
{
    public bool Enabled { get; set; } = true;
    public HashSet<string> DisabledTools { get; set; } = new();
}

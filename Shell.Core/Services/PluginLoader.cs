/*
 * Finds add-on assemblies under a plugins directory, reads their metadata, and loads chosen ones
 * into their own collectible load contexts. Discovery collects candidate file paths with
 * GetPluginPaths, then loads each assembly in a temporary context just long enough to build a
 * PluginMetadata, and unloads that context again. LoadPluginAsync reruns discovery to map an id to
 * an assembly path, then LoadPluginFromPathAsync loads that assembly again in a context that is
 * kept. Loaded plugins are tracked in one dictionary shared by GetPlugin, GetLoadedPlugins,
 * UnloadPluginAsync and Dispose.
 */
using System.Reflection;
using System.Runtime.Loader;
using Shell.Core.Interfaces;
using Shell.Core.Models;

namespace Shell.Core.Services;

public class PluginLoader : IDisposable
{
    private readonly string _pluginsDirectory;
    /// <summary>
    /// Keyed by the Id the created plugin instance reports; each entry keeps its load context so
    /// the plugin can be unloaded later.
    /// </summary>
    private readonly Dictionary<string, LoadedPlugin> _loadedPlugins = new();
    private bool _disposed;
    
    public PluginLoader(string pluginsDirectory)
    {
        _pluginsDirectory = pluginsDirectory;
    }
    
    /// <summary>
    /// Discover all plugins in the plugins directory
    /// </summary>
    public async Task<IReadOnlyList<PluginMetadata>> DiscoverPluginsAsync()
    {
        var plugins = new List<PluginMetadata>();
        
        // A missing directory yields an empty list rather than an exception.
        if (!Directory.Exists(_pluginsDirectory))
            return plugins;
        
        foreach (var pluginPath in GetPluginPaths())
        {
            // A failure in one assembly is written to stderr and skipped, so the rest of the scan
            // continues.
            try
            {
                var metadata = await LoadPluginMetadataAsync(pluginPath);
                if (metadata != null)
                    plugins.Add(metadata);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to load plugin from {pluginPath}: {ex.Message}");
            }
        }
        
        return plugins;
    }
    
    /// <summary>
    /// Load a specific plugin by ID
    /// </summary>
    public async Task<IMcpPlugin?> LoadPluginAsync(string pluginId)
    {
        // A plugin that is already loaded comes straight from the dictionary without touching
        // disk.
        if (_loadedPlugins.TryGetValue(pluginId, out var existing))
            return existing.Plugin;
        
        // This rescans the directory and loads every candidate assembly in order to find the
        // assembly path of the matching Id.
        var plugins = await DiscoverPluginsAsync();
        var metadata = plugins.FirstOrDefault(p => p.Id == pluginId);
        
        if (metadata == null)
            return null;
        
        // The instance returned is a new one from a fresh context, not the one discovery created.
        return await LoadPluginFromPathAsync(metadata.AssemblyPath);
    }
    
    /// <summary>
    /// Load a plugin from a specific assembly path
    /// </summary>
    public Task<IMcpPlugin?> LoadPluginFromPathAsync(string assemblyPath)
    {
        PluginLoadContext? loadContext = null;
        try
        {
            // Each load gets its own context, so the same file can be loaded again after an
            // unload.
            loadContext = new PluginLoadContext(assemblyPath);
            var assembly = loadContext.LoadFromAssemblyPath(assemblyPath);
            
            // Find the plugin implementation
            var pluginType = assembly.GetTypes()
                .FirstOrDefault(t => typeof(IMcpPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            
            // pluginType is the first concrete IMcpPlugin implementation in the assembly; with
            // none, nothing is registered and the context is unloaded.
            if (pluginType == null)
            {
                loadContext.Unload();
                return Task.FromResult<IMcpPlugin?>(null);
            }
            
            // Activator.CreateInstance needs a public parameterless constructor; without one it
            // throws and the catch returns null.
            var plugin = Activator.CreateInstance(pluginType) as IMcpPlugin;
            if (plugin == null)
            {
                loadContext.Unload();
                return Task.FromResult<IMcpPlugin?>(null);
            }
            
            // Registration happens only after instantiation succeeds; an existing entry with the
            // same Id is unloaded and replaced.
            if (_loadedPlugins.TryGetValue(plugin.Id, out var previous))
                previous.LoadContext.Unload();
            _loadedPlugins[plugin.Id] = new LoadedPlugin(plugin, loadContext, assemblyPath);
            return Task.FromResult<IMcpPlugin?>(plugin);
        }
        catch (Exception ex)
        {
            // Any load, type scan or activation error is written to stderr, its context is
            // unloaded, and the result is null.
            Console.Error.WriteLine($"Failed to load plugin from {assemblyPath}: {ex.Message}");
            loadContext?.Unload();
            return Task.FromResult<IMcpPlugin?>(null);
        }
    }
    
    /// <summary>
    /// Unload a plugin
    /// </summary>
    public Task UnloadPluginAsync(string pluginId)
    {
        // Unload only starts unloading; the runtime frees the assembly once nothing references the
        // plugin instance or its types.
        if (_loadedPlugins.TryGetValue(pluginId, out var loaded))
        {
            loaded.LoadContext.Unload();
            _loadedPlugins.Remove(pluginId);
        }
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Get a loaded plugin by ID
    /// </summary>
    public IMcpPlugin? GetPlugin(string pluginId)
    {
        return _loadedPlugins.TryGetValue(pluginId, out var loaded) ? loaded.Plugin : null;
    }
    
    /// <summary>
    /// Get all loaded plugins
    /// </summary>
    public IReadOnlyList<IMcpPlugin> GetLoadedPlugins()
    {
        return _loadedPlugins.Values.Select(p => p.Plugin).ToList();
    }
    
    /// <summary>
    /// Example: for plugins/Foo, Foo/Foo.dll is taken if it exists, otherwise every *.Plugin.dll
    /// inside Foo; top-level *.Plugin.dll files are added too, and only one level of subfolders is
    /// scanned.
    /// </summary>
    private IEnumerable<string> GetPluginPaths()
    {
        var paths = new List<string>();
        
        // Look for direct .dll files
        paths.AddRange(Directory.GetFiles(_pluginsDirectory, "*.Plugin.dll"));
        
        // Look for plugin directories
        foreach (var dir in Directory.GetDirectories(_pluginsDirectory))
        {
            var dirName = Path.GetFileName(dir);
            var dllPath = Path.Combine(dir, $"{dirName}.dll");
            if (File.Exists(dllPath))
                paths.Add(dllPath);
            else
                // Check for any .Plugin.dll in the directory
                paths.AddRange(Directory.GetFiles(dir, "*.Plugin.dll"));
        }
        
        // Distinct drops repeated paths using an ordinal string comparison.
        return paths.Distinct();
    }
    
    /// <summary>
    /// Builds metadata from a temporary instance; the finally unloads the temporary context whether
    /// or not a plugin type was found or an exception escaped.
    /// </summary>
    private async Task<PluginMetadata?> LoadPluginMetadataAsync(string assemblyPath)
    {
        // Load assembly temporarily to read metadata
        var tempContext = new PluginLoadContext(assemblyPath);
        try
        {
            var assembly = tempContext.LoadFromAssemblyPath(assemblyPath);
            var pluginType = assembly.GetTypes()
                .FirstOrDefault(t => typeof(IMcpPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            
            if (pluginType == null)
                return null;
            
            var plugin = Activator.CreateInstance(pluginType) as IMcpPlugin;
            if (plugin == null)
                return null;
            
            // Task.FromResult completes at once, so this await does no asynchronous work.
            return await Task.FromResult(PluginMetadata.FromPlugin(plugin, assemblyPath));
        }
        finally
        {
            // Unload the temporary context
            tempContext.Unload();
        }
    }
    
    /// <summary>
    /// Unloads every tracked context, ignoring per-plugin errors, then clears the dictionary; a
    /// second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        
        _disposed = true;
        
        foreach (var loaded in _loadedPlugins.Values)
        {
            try
            {
                loaded.LoadContext.Unload();
            }
            catch
            {
                // Ignore disposal errors
            }
        }
        
        _loadedPlugins.Clear();
    }
    
    private record LoadedPlugin(IMcpPlugin Plugin, AssemblyLoadContext LoadContext, string AssemblyPath);
}

/// <summary>
/// A collectible context, so Unload is allowed; it resolves a plugin's dependencies from the
/// plugin's own dependency manifest through AssemblyDependencyResolver.
/// </summary>
internal class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    
    public PluginLoadContext(string pluginPath) : base(isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }
    
    /// <summary>
    /// Returning null hands the request to the default context, so assemblies the resolver cannot
    /// place come from the host.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        if (path != null)
            return LoadFromAssemblyPath(path);
        
        return null;
    }
    
    /// <summary>
    /// IntPtr.Zero likewise falls back to the runtime's default native library search.
    /// </summary>
    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (path != null)
            return LoadUnmanagedDllFromPath(path);
        
        return IntPtr.Zero;
    }
}

/*
 * Runs one child process per plugin id, captures its stdout and stderr into capped in-memory logs,
 * and reports lifecycle changes through ProcessStatusChanged. StartProcessAsync registers the
 * process in the shared dictionary, StopProcessAsync closes stdin and waits before killing the
 * process tree, and GetStatusAsync derives a ServiceStatus from the live Process object. An entry
 * stays in the dictionary after its process exits on its own, so its logs remain readable until
 * StopProcessAsync or Dispose removes it. A successful start raises Starting then Running; a stop
 * raises Stopping then Stopped.
 */
using System.Diagnostics;
using Shell.Core.Models;

namespace Shell.Core.Services;

public class ProcessManager : IDisposable
{
    /// <summary>
    /// Keyed by plugin id, holding at most one process per id.
    /// </summary>
    private readonly Dictionary<string, ManagedProcess> _processes = new();
    private bool _disposed;
    
    /// <summary>
    /// Raised synchronously on whichever thread changes state; the Exited handler runs on a
    /// thread-pool thread, so subscribers may need to marshal to a UI thread.
    /// </summary>
    public event EventHandler<ProcessStatusChangedEventArgs>? ProcessStatusChanged;
    
    /// <summary>
    /// Start a process
    /// </summary>
    public async Task<ServiceStatus> StartProcessAsync(
        string pluginId,
        string executablePath,
        string? arguments = null,
        string? workingDirectory = null,
        IDictionary<string, string>? environment = null)
    {
        // Stop any existing process for this plugin
        if (_processes.ContainsKey(pluginId))
        {
            // A running process is returned as it is rather than restarted; one that has exited is
            // stopped and removed first.
            var currentStatus = await GetStatusAsync(pluginId);
            if (currentStatus.State == ServiceState.Running)
                return currentStatus;
            
            await StopProcessAsync(pluginId);
        }
        
        try
        {
            // UseShellExecute must be false for the redirects; stdin is redirected so
            // StopProcessAsync can signal EOF and SendInputAsync can write lines.
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments ?? string.Empty,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(executablePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            
            // Add environment variables
            if (environment != null)
            {
                // Entries override inherited variables of the same name.
                foreach (var (key, value) in environment)
                    startInfo.Environment[key] = value;
            }
            
            var process = new Process { StartInfo = startInfo };
            // Without EnableRaisingEvents the Exited handler below would never fire.
            process.EnableRaisingEvents = true;
            
            var managedProcess = new ManagedProcess(process, pluginId);
            
            // Set up output handling
            process.OutputDataReceived += (s, e) =>
            {
                // Empty lines and the null that marks the end of the stream are dropped.
                if (!string.IsNullOrEmpty(e.Data))
                {
                    // Each log is locked while written and read, since readers run on other threads.
                    lock (managedProcess.OutputLog)
                    {
                        managedProcess.OutputLog.Add(e.Data);
                        // Keeps only the newest 1000 lines in each log.
                        TrimLog(managedProcess.OutputLog);
                    }
                }
            };
            
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    lock (managedProcess.ErrorLog)
                    {
                        managedProcess.ErrorLog.Add(e.Data);
                        TrimLog(managedProcess.ErrorLog);
                    }
                }
            };
            
            // Fires on any exit, including one caused by StopProcessAsync, which raises Stopped
            // itself as well.
            process.Exited += (s, e) =>
            {
                managedProcess.ExitTime = DateTime.Now;
                OnProcessStatusChanged(pluginId, ServiceState.Stopped);
            };
            
            // Starting is raised before Start, so it comes before even a launch that throws.
            OnProcessStatusChanged(pluginId, ServiceState.Starting);
            
            process.Start();
            managedProcess.StartTime = DateTime.Now;
            
            // Begin reading output
            process.BeginOutputReadLine();
            // Asynchronous reading can begin only after Start; from here the handlers above
            // receive each line.
            process.BeginErrorReadLine();
            
            // Registered before the startup check, so a process that exits at once stays tracked
            // and its logs stay queryable.
            _processes[pluginId] = managedProcess;
            
            // Wait a bit to ensure the process started successfully
            await Task.Delay(500);
            
            // A process that dies within the 500 ms window is reported as an error carrying up to
            // its last 10 stderr lines, and Running is not raised.
            if (process.HasExited)
            {
                // Get last error output for diagnostics
                var lastError = string.Join("\n", TakeLast(managedProcess.ErrorLog, 10));
                return ServiceStatus.Error($"Process exited immediately. Exit code: {process.ExitCode}. {lastError}");
            }
            
            OnProcessStatusChanged(pluginId, ServiceState.Running);
            return ServiceStatus.Running(process.Id, managedProcess.StartTime, "stdio");
        }
        catch (Exception ex)
        {
            // Any launch exception becomes an error status; if Start itself threw, nothing was
            // added to the dictionary.
            return ServiceStatus.Error(ex.Message);
        }
    }
    
    /// <summary>
    /// Stop a process gracefully
    /// </summary>
    public async Task<bool> StopProcessAsync(string pluginId)
    {
        // An unknown id counts as already stopped.
        if (!_processes.TryGetValue(pluginId, out var managed))
            return true; // Already stopped
        
        OnProcessStatusChanged(pluginId, ServiceState.Stopping);
        
        try
        {
            // Closing stdin is the only shutdown signal: the child gets 5 seconds to exit, then
            // Kill(true) ends it and its descendants and waits up to 2 more seconds.
            if (!managed.Process.HasExited)
            {
                // Try graceful shutdown first
                managed.Process.StandardInput.Close(); // Signal EOF
                
                var exited = await WaitForExitAsync(
                    managed.Process,
                    TimeSpan.FromSeconds(5));
                
                if (!exited && !managed.Process.HasExited)
                {
                    // Force kill
                    managed.Process.Kill(true);
                    await WaitForExitAsync(
                        managed.Process,
                        TimeSpan.FromSeconds(2));
                }
            }
            
            managed.Process.Dispose();
            _processes.Remove(pluginId);
            
            OnProcessStatusChanged(pluginId, ServiceState.Stopped);
            return true;
        }
        catch
        {
            // On any exception the entry is dropped without a Stopped event and false is returned.
            _processes.Remove(pluginId);
            return false;
        }
    }
    
    /// <summary>
    /// Get the current status of a process
    /// </summary>
    public Task<ServiceStatus> GetStatusAsync(string pluginId)
    {
        // Ids that are not tracked report Stopped.
        if (!_processes.TryGetValue(pluginId, out var managed))
            return Task.FromResult(ServiceStatus.Stopped);
        
        try
        {
            if (managed.Process.HasExited)
            {
                // An exit that left stderr output is reported as an error with its last 5 lines;
                // an exit without any is a plain Stopped, whatever the exit code.
                var lastError = string.Join("\n", TakeLast(managed.ErrorLog, 5));
                if (!string.IsNullOrEmpty(lastError))
                    return Task.FromResult(ServiceStatus.Error($"Process exited with code {managed.Process.ExitCode}. {lastError}"));
                return Task.FromResult(ServiceStatus.Stopped);
            }
            
            return Task.FromResult(ServiceStatus.Running(managed.Process.Id, managed.StartTime, "stdio"));
        }
        catch
        {
            // Querying a process that can no longer be read throws; that is reported as Stopped.
            return Task.FromResult(ServiceStatus.Stopped);
        }
    }
    
    /// <summary>
    /// Get the output log for a process
    /// </summary>
    public IReadOnlyList<string> GetOutputLog(string pluginId, int maxLines = 100)
    {
        if (!_processes.TryGetValue(pluginId, out var managed))
            return Array.Empty<string>();
        
        // Returns a copy of at most maxLines of the newest lines, for example 100 of the 1000
        // kept.
        return TakeLast(managed.OutputLog, maxLines);
    }
    
    /// <summary>
    /// Get the error log for a process
    /// </summary>
    public IReadOnlyList<string> GetErrorLog(string pluginId, int maxLines = 100)
    {
        if (!_processes.TryGetValue(pluginId, out var managed))
            return Array.Empty<string>();
        
        return TakeLast(managed.ErrorLog, maxLines);
    }
    
    /// <summary>
    /// Send input to a process
    /// </summary>
    public async Task SendInputAsync(string pluginId, string input)
    {
        // Does nothing for unknown ids or exited processes; each input is sent as one line and
        // flushed at once.
        if (!_processes.TryGetValue(pluginId, out var managed))
            return;
        
        if (!managed.Process.HasExited)
        {
            await managed.Process.StandardInput.WriteLineAsync(input);
            await managed.Process.StandardInput.FlushAsync();
        }
    }
    
    /// <summary>
    /// Turns a timeout into false instead of an exception by cancelling the wait when the token
    /// source expires.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Example: with 1003 lines and the default 1000, RemoveRange(0, 3) drops the three oldest.
    /// </summary>
    private static void TrimLog(List<string> log, int maxLines = 1000)
    {
        if (log.Count > maxLines)
            log.RemoveRange(0, log.Count - maxLines);
    }
    
    /// <summary>
    /// A copy of the newest lines, taken under the log's lock.
    /// </summary>
    private static List<string> TakeLast(List<string> log, int count)
    {
        lock (log)
            return log.TakeLast(count).ToList();
    }
    
    private void OnProcessStatusChanged(string pluginId, ServiceState state)
    {
        ProcessStatusChanged?.Invoke(this, new ProcessStatusChangedEventArgs
        {
            PluginId = pluginId,
            State = state
        });
    }
    
    /// <summary>
    /// Kills any remaining process trees at once without the stdin shutdown and raises no events;
    /// errors for each process are ignored.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        
        _disposed = true;
        
        foreach (var managed in _processes.Values)
        {
            try
            {
                if (!managed.Process.HasExited)
                    managed.Process.Kill(true);
                managed.Process.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
        }
        
        _processes.Clear();
    }
    
    /// <summary>
    /// Per-process state shared by the dictionary and by the output, error and exit handlers.
    /// </summary>
    private class ManagedProcess
    {
        public Process Process { get; }
        public string PluginId { get; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Set by the Exited handler and null until the process exits.
        /// </summary>
        public DateTime? ExitTime { get; set; }
        public List<string> OutputLog { get; } = new();
        public List<string> ErrorLog { get; } = new();
        
        public ManagedProcess(Process process, string pluginId)
        {
            Process = process;
            PluginId = pluginId;
        }
    }
}

public class ProcessStatusChangedEventArgs : EventArgs
{
    public required string PluginId { get; init; }
    public ServiceState State { get; init; }
}

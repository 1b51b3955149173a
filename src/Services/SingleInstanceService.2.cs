using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services;

// Service to manage single instance of UI using Named Pipes
public class SingleInstanceService : IDisposable
{
    private const string PipeName = "TalriRia_UI_SingleInstance";

    private readonly string _pipeName;
    private EventHandler? _activationRequested;
    private bool _activationPending;
    private NamedPipeServerStream? _pipeServer;
    private CancellationTokenSource? _cts;
    private bool _isDisposed;
    private readonly object _activationLock = new();

    /// <summary>
    /// Raised (on a thread pool thread) each time another instance asks this one
    /// to activate. If nobody is subscribed when the request arrives, it is
    /// remembered and delivered to the first subscriber — so the early-start path
    /// may hook this in after window construction without losing a request.
    /// </summary>
    public event EventHandler? ActivationRequested
    {
        add
        {
            EventHandler? promoted = null;
            lock (_activationLock)
            {
                if (_isDisposed)
                    return;
                _activationRequested += value;
                if (_activationPending && _activationRequested is { } h)
                {
                    _activationPending = false;
                    promoted = h;
                }
            }
            promoted?.Invoke(this, EventArgs.Empty);
        }
        remove
        {
            lock (_activationLock)
            {
                _activationRequested -= value;
            }
        }
    }

    public SingleInstanceService() : this(PipeName)
    {
    }

    internal SingleInstanceService(string pipeName)
    {
        _pipeName = pipeName;
    }

    public event EventHandler<DismissRequestedEventArgs>? DismissRequested;

    /// <summary>
    /// Try to acquire single instance lock
    /// </summary>
    /// <returns>True if lock acquired, false if another instance is running</returns>
    public async Task<bool> TryAcquireSingleInstance()
    {
        try
        {
            _pipeServer = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                1, // Max connections
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);

            _cts = new CancellationTokenSource();

            FileLogger.Instance.LogInfo("SingleInstance", "Successfully acquired single instance lock");

            // Start listening for activation requests from other instances
            _ = ListenForActivationRequests();

            return true;
        }
        catch (System.IO.IOException ex)
        {
            // Pipe already exists - another instance is running
            FileLogger.Instance.LogInfo("SingleInstance", $"Another instance detected: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("SingleInstance", "Failed to acquire single instance", ex);
            return false;
        }
    }

    /// <summary>
    /// Request activation of existing instance
    /// </summary>
    public async Task<bool> RequestActivation()
    {
        try
        {
            FileLogger.Instance.LogInfo("SingleInstance", "Requesting activation of existing instance");

            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);

            // Try to connect with timeout
            await client.ConnectAsync(timeout: 2000);

            using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync("activate");

            FileLogger.Instance.LogInfo("SingleInstance", "Activation request sent successfully");
            return true;
        }
        catch (TimeoutException)
        {
            FileLogger.Instance.LogWarning("SingleInstance", "Timeout while requesting activation");
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("SingleInstance", "Failed to request activation", ex);
            return false;
        }
    }

    /// <summary>
    /// Request activation with URI to dismiss specific notification
    /// </summary>
    public async Task<bool> RequestDismiss(string uri)
    {
        try
        {
            FileLogger.Instance.LogInfo("SingleInstance", $"Requesting dismiss with URI: {uri}");

            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);

            // Try to connect with timeout
            await client.ConnectAsync(timeout: 2000);

            using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync($"dismiss:{uri}");

            FileLogger.Instance.LogInfo("SingleInstance", "Dismiss request sent successfully");
            return true;
        }
        catch (TimeoutException)
        {
            FileLogger.Instance.LogWarning("SingleInstance", "Timeout while requesting dismiss");
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("SingleInstance", "Failed to request dismiss", ex);
            return false;
        }
    }

    /// <summary>
    /// Accepts one client per iteration, reads a single command line with a
    /// 2-second deadline (a linked token source disposed after each cycle) and
    /// always disconnects so the single pipe instance can serve the next client.
    /// </summary>
    private async Task ListenForActivationRequests()
    {
        // Локальные копии полей — цикл работает с ними до завершения.
        var server = _pipeServer;
        var cts = _cts;
        if (server == null || cts == null)
        {
            return;
        }
        var ct = cts.Token;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One connection per loop iteration — NamedPipeServerStream only
                    // services a single client until disconnected.
                    try
                    {
                        await server.WaitForConnectionAsync(ct);
                        FileLogger.Instance.LogInfo("SingleInstance", "Client connected, reading command");

                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        deadline.CancelAfter(TimeSpan.FromSeconds(2));

                        using var reader = new StreamReader(server, System.Text.Encoding.UTF8,
                            detectEncodingFromByteOrderMarks: true, bufferSize: 1024,
                            leaveOpen: true);
                        var command = await reader.ReadLineAsync(deadline.Token);
                        FileLogger.Instance.LogInfo("SingleInstance", $"Received command: {command}");
                        HandleCommand(command);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return; // shutdown
                    }
                    catch (OperationCanceledException)
                    {
                        FileLogger.Instance.LogWarning("SingleInstance", "Timed out waiting for activation command");
                    }
                    catch (ObjectDisposedException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception readEx)
                    {
                        FileLogger.Instance.LogError("SingleInstance", "Error in activation listener", readEx);
                        try
                        {
                            await Task.Delay(100, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }
                }
                finally
                {
                    // ALWAYS release the single pipe instance, or all future
                    // connections block.
                    try { server.Disconnect(); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                }
            }
        }
        catch (OperationCanceledException)
        {
            FileLogger.Instance.LogInfo("SingleInstance", "Activation listener stopped");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("SingleInstance", "Fatal error in activation listener", ex);
        }
    }

    /// <summary>
    /// Полученная от второго экземпляра команда. internal для тестов.
    /// </summary>
    internal void HandleCommand(string? command)
    {
        if (command == "activate")
        {
            EventHandler? handler;
            lock (_activationLock)
            {
                if (_isDisposed)
                    return;
                handler = _activationRequested;
                if (handler == null)
                    _activationPending = true;
            }
            handler?.Invoke(this, EventArgs.Empty);
        }
        else if (command?.StartsWith("dismiss:", StringComparison.Ordinal) == true)
        {
            var uri = command.Substring("dismiss:".Length);
            DismissRequested?.Invoke(this, new DismissRequestedEventArgs { Uri = uri });
        }
        else if (!string.IsNullOrEmpty(command))
        {
            FileLogger.Instance.LogWarning("SingleInstance", $"Unknown command received: {command}");
        }
    }

    public void Dispose()
    {
        // Флаг — под тем же локом, что add/HandleCommand, чтобы активация
        // во время гонки не пробралась в уже освобождённый сервис.
        lock (_activationLock)
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            _activationRequested = null;
            _activationPending = false;
        }

        try
        {
            FileLogger.Instance.LogInfo("SingleInstance", "Disposing single instance service");

            // Cancelling the token stops the accept/listen loop; disposing the
            // source releases the handle.
            _cts?.Cancel();
            _pipeServer?.Dispose();
            _cts?.Dispose();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("SingleInstance", "Error during disposal", ex);
        }
    }
}

public class DismissRequestedEventArgs : EventArgs
{
    public string Uri { get; set; } = string.Empty;
}

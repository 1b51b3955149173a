/*
 * Lets the first process own a named pipe and take one-line text commands from later launches,
 * which either bring it to the front or hand it a URI to dismiss. TryAcquireSingleInstance creates
 * the pipe server and starts a background loop. Another process calls RequestActivation or
 * RequestDismiss to write one line into that pipe. The loop reads each line and passes it to
 * HandleCommand, which raises ActivationRequested or DismissRequested. An activation that arrives
 * before anyone subscribes is kept and delivered to the first subscriber, and Dispose stops the
 * loop and drops subscribers.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services
{
    public class SingleInstanceService : IDisposable
    {
        /// <summary>
        /// Default pipe name for the public constructor; the internal constructor accepts another
        /// name, so separate services need not share one pipe.
        /// </summary>
        private const string PipeName = "TalriRia_UI_SingleInstance";
        private readonly string _pipeName;
        /// <summary>
        /// Guards _activationRequested, _activationPending and _isDisposed together, so a subscribe
        /// racing with an incoming activate can neither lose the request nor deliver it twice.
        /// </summary>
        private readonly object _activationLock = new();
        private EventHandler? _activationRequested;
        /// <summary>
        /// Set when an activate command arrived with no handler subscribed; the next add clears it
        /// and fires once.
        /// </summary>
        private bool _activationPending;
        private NamedPipeServerStream? _pipeServer;
        private CancellationTokenSource? _cts;
        private bool _isDisposed;

        public event EventHandler ActivationRequested
        {
            add
            {
                EventHandler? handlerToInvoke = null;

                lock(_activationLock)
                {
                    // After Dispose, new subscriptions are silently ignored.
                    if(_isDisposed)
                        return;

                    _activationRequested += value;
                    if(_activationPending && _activationRequested != null)
                    {
                        _activationPending = false;
                        // The whole multicast delegate is captured, so every current subscriber
                        // receives the pending activation, not only the one just added.
                        handlerToInvoke = _activationRequested;
                    }
                }

                // Invoked outside the lock, so a slow handler or one that subscribes again does
                // not hold _activationLock.
                handlerToInvoke?.Invoke(this, EventArgs.Empty);
            }
            remove
            {
                lock(_activationLock)
                    _activationRequested -= value;
            }
        }
        /// <summary>
        /// Unlike ActivationRequested, this event has no lock and no pending flag: a dismiss that
        /// arrives with no subscriber is dropped.
        /// </summary>
        public event EventHandler<DismissRequestedEventArgs>? DismissRequested;

        public SingleInstanceService() : this(PipeName) { }

        internal SingleInstanceService(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Marked async but contains no await, so it runs synchronously and returns an already
        /// finished task.
        /// </summary>
        public async Task<bool> TryAcquireSingleInstance()
        {
            try
            {
                // With at most one server instance allowed, plus FirstPipeInstance on Windows,
                // creating the server fails with IOException when the pipe already exists.
                _pipeServer = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    1,
                    OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                    // Off Windows the pipe is a socket file that a killed process leaves behind;
                    // the mutex already makes this the only instance there.
                    PipeOptions.Asynchronous | (OperatingSystem.IsWindows() ? PipeOptions.FirstPipeInstance : PipeOptions.None));

                // Must be set before the listener starts, because ListenForActivationRequests
                // returns at once when _cts or _pipeServer is null.
                _cts = new CancellationTokenSource();
                FileLogger.Instance.LogInfo("SingleInstance", "Successfully acquired single instance lock");

                // Not awaited; the loop catches its own exceptions and ends when _cts is
                // cancelled.
                _ = ListenForActivationRequests();

                return true;
            }
            catch(IOException ex)
            {
                // An IOException here means the pipe is already held, so it is logged as
                // information rather than as an error.
                FileLogger.Instance.LogInfo("SingleInstance", $"Another instance detected: {ex.Message}");
                return false;
            }
            catch(Exception ex)
            {
                FileLogger.Instance.LogError("SingleInstance", "Failed to acquire single instance", ex);
                return false;
            }
        }

        public async Task<bool> RequestActivation()
        {
            try
            {
                FileLogger.Instance.LogInfo("SingleInstance", "Requesting activation of existing instance");

                using NamedPipeClientStream client = new(
                    ".",
                    _pipeName,
                    PipeDirection.Out);

                // The timeout is in milliseconds; if no server accepts within 2 seconds,
                // TimeoutException is thrown and handled below.
                await client.ConnectAsync(2000);

                using StreamWriter writer = new(client) { AutoFlush = true };
                // The server reads exactly one line per connection, so the newline terminates the
                // command. A true result means only that the line was written, not that it was
                // handled.
                await writer.WriteLineAsync("activate");

                FileLogger.Instance.LogInfo("SingleInstance", "Activation request sent successfully");
                return true;
            }
            catch(TimeoutException)
            {
                FileLogger.Instance.LogWarning("SingleInstance", "Timeout while requesting activation");
                return false;
            }
            catch(Exception ex)
            {
                FileLogger.Instance.LogError("SingleInstance", "Failed to request activation", ex);
                return false;
            }
        }

        public async Task<bool> RequestDismiss(string uri)
        {
            try
            {
                FileLogger.Instance.LogInfo("SingleInstance", "Requesting dismiss with URI: " + uri);

                using NamedPipeClientStream client = new(
                    ".",
                    _pipeName,
                    PipeDirection.Out);

                await client.ConnectAsync(2000);

                using StreamWriter writer = new(client) { AutoFlush = true };
                // HandleCommand takes the rest of the line after the prefix as the URI; for
                // example, "dismiss:abc" yields "abc".
                await writer.WriteLineAsync("dismiss:" + uri);

                FileLogger.Instance.LogInfo("SingleInstance", "Dismiss request sent successfully");
                return true;
            }
            catch(TimeoutException)
            {
                FileLogger.Instance.LogWarning("SingleInstance", "Timeout while requesting dismiss");
                return false;
            }
            catch(Exception ex)
            {
                FileLogger.Instance.LogError("SingleInstance", "Failed to request dismiss", ex);
                return false;
            }
        }

        /// <summary>
        /// Serves one client at a time on the single server instance. It waits for a connection,
        /// reads one line with a 2-second deadline, handles it, then disconnects and repeats.
        /// </summary>
        private async Task ListenForActivationRequests()
        {
            if(_pipeServer == null || _cts == null)
                return;

            var ct = _cts.Token;

            try
            {
                while(!ct.IsCancellationRequested)
                {
                    try
                    {
                        await _pipeServer.WaitForConnectionAsync(ct);
                        FileLogger.Instance.LogInfo("SingleInstance", "Client connected, reading command");

                        // The linked deadline stops a client that connects but never sends a line
                        // from stalling the loop. Cancelling ct still ends the read as well.
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        deadline.CancelAfter(TimeSpan.FromSeconds(2));

                        using StreamReader reader = new(
                            _pipeServer,
                            System.Text.Encoding.UTF8,
                            true,
                            1024, // Buffer size
                            true  // Leave open
                        );

                        // Returns null if the client closes without sending a line; HandleCommand
                        // ignores that case.
                        string? command = await reader.ReadLineAsync(deadline.Token);
                        FileLogger.Instance.LogInfo("SingleInstance", $"Received command: {command}");

                        HandleCommand(command);
                    }
                    catch(OperationCanceledException) when(ct.IsCancellationRequested)
                    {
                        // This break runs only when the service itself is being cancelled.
                        break;
                    }
                    catch(OperationCanceledException)
                    {
                        // Only the 2-second deadline fired, so the loop goes on to the next
                        // client.
                        FileLogger.Instance.LogWarning("SingleInstance", "Timed out waiting for activation command");
                    }
                    catch(ObjectDisposedException) when(ct.IsCancellationRequested)
                    {
                        // Dispose may dispose the pipe before the wait observes cancellation; when
                        // ct is cancelled, this ends the loop quietly.
                        break;
                    }
                    catch(Exception ex)
                    {
                        FileLogger.Instance.LogError("SingleInstance", "Error in activation listener", ex);

                        try
                        {
                            // A short pause keeps a repeating error from spinning the loop; the
                            // delay still observes ct.
                            await Task.Delay(100, ct);
                        }
                        catch(OperationCanceledException)
                        {
                            break;
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Disconnect is required before the same server instance can accept
                            // the next client. It is also reached on break, and it fails when no
                            // client was connected or the pipe is disposed, so those errors are
                            // swallowed.
                            _pipeServer.Disconnect();
                        }
                        catch(IOException)
                        {
                        }
                        catch(ObjectDisposedException)
                        {
                        }
                        catch(InvalidOperationException)
                        {
                        }
                    }
                }
            }
            catch(OperationCanceledException)
            {
                FileLogger.Instance.LogInfo("SingleInstance", "Activation listener stopped");
            }
            catch(Exception ex)
            {
                FileLogger.Instance.LogError("SingleInstance", "Fatal error in activation listener", ex);
            }
        }

        /// <summary>
        /// Commands are matched by exact text, and the dismiss prefix is compared ordinally. Null
        /// or empty input is ignored without logging.
        /// </summary>
        internal void HandleCommand(string? command)
        {
            if(command == "activate")
            {
                EventHandler? handler;
                lock(_activationLock)
                {
                    // Returns without setting the pending flag, so an activate after Dispose is
                    // lost.
                    if(_isDisposed)
                        return;

                    handler = _activationRequested;
                    if(handler == null)
                        _activationPending = true;
                }

                if(handler != null)
                {
                    handler(this, EventArgs.Empty);
                    return;
                }
            }
            else if(command?.StartsWith("dismiss:", StringComparison.Ordinal) == true)
            {
                DismissRequested?.Invoke(this, new DismissRequestedEventArgs
                {
                    Uri = command.Substring("dismiss:".Length)
                });
            }
            else if(!string.IsNullOrEmpty(command))
            {
                FileLogger.Instance.LogWarning(
                    "SingleInstance",
                    $"Unknown command received: {command}");
            }
        }

        /// <summary>
        /// The flags are cleared under the lock first, so a concurrent add or HandleCommand sees
        /// the disposed state. Cancel runs before the pipe is disposed, so the listener's exception
        /// filters see ct as cancelled and exit quietly.
        /// </summary>
        public void Dispose()
        {
            lock(_activationLock)
            {
                if(_isDisposed)
                    return;

                _isDisposed = true;
                _activationRequested = null;
                _activationPending = false;
            }

            try
            {
                FileLogger.Instance.LogInfo("SingleInstance", "Disposing single instance service");

                _cts?.Cancel();
                _pipeServer?.Dispose();
                _cts?.Dispose();
            }
            catch(Exception ex)
            {
                FileLogger.Instance.LogError("SingleInstance", "Error during disposal", ex);
            }
        }
    }

    public class DismissRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to an empty string, so subscribers never receive null.
        /// </summary>
        public string Uri { get; set; } = string.Empty;
    }
}

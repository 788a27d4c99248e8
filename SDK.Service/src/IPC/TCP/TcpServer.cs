/*
 * Serves request and response traffic from clients on a loopback TCP port. The accept loop keeps
 * one listener for many clients, and replaces it after an hour with no connection or after a
 * failure; each client runs ExecuteClient on its own task. ExecuteClient reads a request, passes
 * its text to ControllerProvider.Execute and writes back any non-null response, answering failed
 * requests with a serialized failure response. Errors in a row are counted per client and close
 * the connection at FailCountLimit. Dispose cancels the shared token, waits for the client tasks
 * and clears them.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Logging;
using SDK.Core.IPC;
using SDK.Core.IPC.Providers;
using SDK.Core.IPC.Responses;

namespace SDK.Service.IPC.TCP;

internal sealed class TcpServer : IDisposable
{
    /// <summary>
    /// Turns each request text into the response text written back; a null result means nothing is
    /// sent.
    /// </summary>
    private readonly ControllerProvider controllerProvider;

    private readonly ILogger<TcpServer> logger;

    /// <summary>
    /// Created by StartTask, then cancelled and disposed by Dispose; its token is shared by the
    /// accept loop and all client tasks.
    /// </summary>
    private CancellationTokenSource cancelationTokenSource;
    /// <summary>
    /// Failures in a row a client may reach before it is closed; a successful write resets the
    /// count.
    /// </summary>
    private const  int              FailCountLimit = 5;

    /// <summary>
    /// Client tasks, guarded by locking the set; pruned on each accept and at client start, and
    /// cleared by Dispose.
    /// </summary>
    private readonly HashSet<Task> clientTasks = new();

    public TcpServer(ControllerProvider controllerProvider, ILogger<TcpServer> logger)
    {
        this.logger             = logger;
        this.controllerProvider = controllerProvider;
    }

    /// <summary>
    /// Cancels before waiting so the accept and client loops can end; exceptions from cancelled or
    /// faulted tasks are ignored.
    /// </summary>
    public void Dispose()
    {
        this.cancelationTokenSource?.Cancel();
        try
        {
            Task[] tasks;
            lock (this.clientTasks)
                tasks = this.clientTasks.ToArray();
            Task.WaitAll(tasks);
        }
        catch
        {
            // ignored
        }

        lock (this.clientTasks)
            this.clientTasks.Clear();
        this.cancelationTokenSource?.Dispose();
        this.cancelationTokenSource = null;
    }

    /// <summary>
    /// Returns once StartTask reaches its await; the accept loop keeps running on a pool thread
    /// until Stop or Dispose.
    /// </summary>
    public void Start(int port)
        => this.StartTask(port);

    public void Stop()
    {
        this.Dispose();
    }

    private async Task StartTask(int port)
    {
        this.cancelationTokenSource = new CancellationTokenSource();
        await this.Execute(port, this.cancelationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The outer loop recreates the listener and the inner loop accepts clients on it; an exception
    /// from creating, starting or using the listener is logged and the outer loop starts over.
    /// </summary>
    private Task Execute(int port, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    this.logger.LogDebug("Creating TCP listener");
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();

                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            this.logger.LogDebug("Awaiting connection");
                            // If no client connects within an hour, the accept is cancelled and
                            // the listener is recreated; a stop of the server cancels it at once.
                            using (var inactivityToken = CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                inactivityToken.CancelAfter(TimeSpan.FromHours(1));
                                TcpClient tcpClient;
                                try
                                {
                                    // On Stop the linked token cancels this accept too; the catch
                                    // below breaks, the listener is stopped and the outer loop
                                    // condition ends the task.
                                    tcpClient = await listener.AcceptTcpClientAsync(inactivityToken.Token).ConfigureAwait(false);
                                }
                                catch (OperationCanceledException)
                                {
                                    this.logger.LogDebug("Inactivity for 1 hour, recreate listener.");
                                    break;
                                }


                                this.logger.LogDebug("Client connected, start communication task");

                                lock (this.clientTasks)
                                {
                                    // Prunes finished tasks before adding, so the set does not
                                    // grow with every connection served.
                                    _ = this.clientTasks.RemoveWhere(p => p.IsCompleted || p.IsFaulted || p.IsCanceled);
                                    _ = this.clientTasks.Add(Task.Run(() => this.ExecuteClient(tcpClient, token)));
                                }
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            listener.Stop();
                        }
                        catch (Exception exception)
                        {
                            this.logger.LogWarning(exception, "Command listener stop is failed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "TcpListener failed");
                }
            }

            this.logger.LogInformation("Command listener thread stopped.");
        }, token);
    }

    /// <summary>
    /// Serves one client until it disconnects, the token is cancelled or FailCountLimit is reached;
    /// the outer loop checks the connection and the inner loop handles one request per pass with a
    /// new messenger.
    /// </summary>
    private async Task ExecuteClient(TcpClient tcpClient, CancellationToken token)
    {
        lock (this.clientTasks)
            _ = this.clientTasks.RemoveWhere(p => p.IsCompleted || p.IsCanceled || p.IsFaulted);

        using (tcpClient)
        {
            var failCount = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Connected is read inside a try so a disposed client ends the task instead of
                    // faulting it.
                    if (!tcpClient.Connected) return;
                }
                catch (ObjectDisposedException ex)
                {
                    this.logger.LogDebug(ex, "Pipe server is disposed. Recreate.");
                    return;
                }
                catch (OperationCanceledException)
                {
                    if (token.IsCancellationRequested) return;
                    continue;
                }
                catch (IOException)
                {
                    // Disposes the client and counts the failure before the check runs again.
                    tcpClient.Dispose();
                    _                                                  = failCount++;
                    continue;
                }

                while (tcpClient.Connected && !token.IsCancellationRequested)
                    using (tcpClient.GetStream())
                    using (var messenger = new TcpClientMessenger(tcpClient, this.logger))
                    {
                        try
                        {
                            try
                            {
                                var request = await messenger.Read(token).ConfigureAwait(false);

                                // The controller provider receives the request's text form.
                                var response = this.controllerProvider.Execute(request.ToString());

                                // A null response writes nothing and leaves failCount unchanged.
                                if (response is not null)
                                {
                                    this.logger.LogDebug($"[{nameof(TcpServer)}.{nameof(this.Execute)}] Sending: \r\n{response}");

                                    await messenger.Write(response).ConfigureAwait(false);
                                    failCount = 0;

                                    this.logger.LogDebug($"[{nameof(TcpServer)}.{nameof(this.Execute)}] Sent: \r\n{response}");
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // A cancelled read counts as a failure; continue returns to the
                                // loop condition, which ends the loop once the token is cancelled.
                                _ = failCount++;
                                continue;
                            }
                            catch (AggregateException ex)
                            {
                                // Unwraps nested AggregateExceptions and rethrows the innermost
                                // with its own stack trace, so the catches below act on the real
                                // type; for example an AggregateException wrapping an
                                // AggregateException wrapping an IOException reaches the
                                // IOException catch.
                                Exception innermost = ex;

                                while (innermost is AggregateException) innermost = innermost.InnerException;

                                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(innermost).Throw();
                            }
                        }
                        catch (ObjectDisposedException ex)
                        {
                            // A disposed stream or client leaves the inner loop, and the outer
                            // loop then rechecks the connection.
                            this.logger.LogDebug(ex, "[TcpServer.Execute] Recreate disposed pipe.");
                            break;
                        }
                        catch (IOException ex)
                        {
                            // An IOException on a client that is still connected counts toward the
                            // limit and logs an error; one after a disconnect is only logged at
                            // debug level.
                            if (tcpClient.Connected)
                            {
                                _ = failCount++;
                                this.logger.LogError(ex, $"[{nameof(TcpServer)}.{nameof(this.Execute)}] {ex.Message}");
                            }
                            else
                                this.logger.LogDebug(ex, ex.Message);
                        }
                        catch (Exception ex)
                        {
                            var unwrapped = ex;
                            // Unwraps one level of TargetInvocationException or
                            // AggregateException, so the log and the failure response carry the
                            // inner exception's message.
                            if (unwrapped is TargetInvocationException or AggregateException) unwrapped = unwrapped.InnerException;
                            this.logger.LogError(unwrapped, $"[{nameof(TcpServer)}.{nameof(this.Execute)}] {unwrapped.Message}");

                            try
                            {
                                // Tells the client the request failed instead of leaving it
                                // without an answer; only a failing write counts toward the limit.
                                await messenger.Write(JsonMessageConverter.SerializeObject(RootResponse.Failure(unwrapped.Message))).ConfigureAwait(false);
                            }
                            catch (Exception writeException)
                            {
                                _ = failCount++;
                                this.logger.LogDebug(writeException, $"[{nameof(TcpServer)}.{nameof(this.Execute)}] {writeException.Message}");
                            }
                        }

                        // For example, five requests in a row that end in counted failures, with
                        // no successful write between them, reach FailCountLimit of 5 and the
                        // client is closed.
                        if (failCount >= FailCountLimit)
                        {
                            this.logger.LogWarning($"{failCount} errors occured in a row, recreate command pipe server.");
                            tcpClient.Close();
                            break;
                        }
                    }
            }
        }
    }
}

/*
 * Pushes queued callback messages to clients connected over a loopback TCP port. Start runs an
 * accept loop that takes one connection per listener, stops that listener and builds a new one,
 * handing each client to ExecuteClient on its own task. Send puts a message on one queue shared by
 * all client tasks, so each message goes to whichever connected client dequeues it first. A client
 * must open with a handshake, is kept alive by handshakes while the queue is empty, and must
 * confirm each message by id; an unconfirmed message goes back on the queue. Dispose cancels the
 * shared token and waits for the client tasks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SDK.Core.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Responses;

namespace SDK.Service.IPC.TCP;

internal sealed class CallbackTcpServer : IDisposable
{
    private readonly ILogger<CallbackTcpServer> logger;

    /// <summary>
    /// Created by StartTask, then cancelled, disposed and cleared by Dispose; its token is shared
    /// by the accept loop and every client task.
    /// </summary>
    private CancellationTokenSource      cancelationTokenSource;
    private const  int                   FailCountLimit     = 1;
    /// <summary>
    /// Milliseconds a client task waits for a new message before it sends a keep-alive handshake
    /// instead.
    /// </summary>
    private const  int                   HandshakeInterval  = 500;
    /// <summary>
    /// Passed as both timeout arguments of each TcpClientMessenger.
    /// </summary>
    private const  int                   ClientTimeout      = 3000;
    /// <summary>
    /// One queue for all clients; a failed delivery appends the message again at the tail, so it
    /// may go out after messages queued later.
    /// </summary>
    private readonly ConcurrentQueue<RootMessage> messages          = new();
    /// <summary>
    /// Raised by Send after each enqueue; client tasks attach a one-shot handler to wake from their
    /// idle wait.
    /// </summary>
    private event   EventHandler                  MessageAdded;
    private readonly object              sendLockObject    = new();
    /// <summary>
    /// Client tasks, guarded by locking the set itself; finished ones are pruned each time a client
    /// task starts.
    /// </summary>
    private readonly HashSet<Task>       clientTasks       = new();

    public CallbackTcpServer(ILogger<CallbackTcpServer> logger)
        => this.logger = logger;  

    /// <summary>
    /// Cancels first so the accept loop and client waits can end, then waits on a snapshot of the
    /// client tasks; exceptions from cancelled or faulted tasks are swallowed before the token
    /// source is released.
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

        this.cancelationTokenSource?.Dispose();
        this.cancelationTokenSource = null;
    }

    /// <summary>
    /// Returns once StartTask reaches its await; the accept loop keeps running on a pool thread
    /// until the token is cancelled.
    /// </summary>
    public void Start(int port) => this.StartTask(port);

    /// <summary>
    /// Drops undelivered messages before shutting down, so a later Start begins with an empty
    /// queue.
    /// </summary>
    public void Stop()
    {
        this.messages.Clear();
        this.Dispose();
    }

    /// <summary>
    /// Event handlers run synchronously on the sending thread while the lock is held; a waiting
    /// client's handler detaches itself and completes that client's wait.
    /// </summary>
    internal void Send(RootMessage message)
    {
        lock (this.sendLockObject)
        {
            this.messages.Enqueue(message);
            this.MessageAdded?.Invoke(this, new EventArgs());
        }
    }

    private async Task StartTask(int port)
    {
        this.cancelationTokenSource = new CancellationTokenSource();
        await this.Execute(port, this.cancelationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Each pass builds a listener, accepts at most one client and stops the listener in finally,
    /// so a new listener is created for every connection; a failed bind or accept is logged and the
    /// loop tries again until cancellation.
    /// </summary>
    private Task Execute(int port, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TcpListener listener = null;
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();

                    try
                    {
                        // Cancelling the token ends this accept with an exception, logged by the
                        // catch below, after which the loop condition ends the loop.
                        var tcpClient = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);

                        this.logger.LogDebug("Callback client connected");

                        lock (this.clientTasks)
                            _ = this.clientTasks.Add(Task.Run(() => this.ExecuteClient(tcpClient, token)));
                    }
                    catch (Exception exception)
                    {
                        this.logger.LogWarning(exception, "Pipe server is broken, recreate.");
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "Callback server  is broken, recreate");
                }
                finally
                {
                    try
                    {
                        listener?.Stop();
                    }
                    catch (Exception exception)
                    {
                        this.logger.LogWarning(exception, "Callback listener stop is failed");
                    }
                }
            }

            this.logger.LogInformation("Callback listener thread stopped.");
        }, token);
    }

    /// <summary>
    /// Serves one client until it disconnects, fails a handshake or a delivery, or the token is
    /// cancelled; cancellation during an idle wait leaves as an exception, and the finally blocks
    /// still run.
    /// </summary>
    private async Task ExecuteClient(TcpClient tcpClient, CancellationToken token)
    {
        // Prunes finished client tasks so the set holds only ones still running.
        lock (this.clientTasks)
            _ = this.clientTasks.RemoveWhere(p => p.IsCompleted || p.IsCanceled || p.IsFaulted);

        using (tcpClient)
        {
            var failCount = 0;
            while (!token.IsCancellationRequested
                   && tcpClient.Connected)
                using (var messenger = new TcpClientMessenger(tcpClient, ClientTimeout, ClientTimeout, this.logger))
                {
                    var request = await messenger.Read<EventRequest>().ConfigureAwait(false);
                    // A first message without a handshake ends the task, and the using disposes
                    // the client.
                    if (request.Handshake == null)
                    {
                        this.logger.LogWarning("No handshake from the client.");
                        return;
                    }

                    // Answers with the client's own handshake id so the client can match the
                    // reply.
                    await messenger.Write(new RootEvent("Handshake", new EmptyResponse { Id = request.Handshake.Id })).ConfigureAwait(false);

                    try
                    {
                        while (tcpClient.Connected && !token.IsCancellationRequested)
                        {
                            // Waits only when nothing is queued; otherwise it goes straight to
                            // dequeuing.
                            if (this.messages.IsEmpty)
                            {
                                EventHandler messageAdded = null;
                                // Completed by the one-shot MessageAdded handler, or cancelled
                                // through the token registration.
                                var tcs = new TaskCompletionSource();
                                var tokenRegistration =
                                    token.Register(() => { _ = tcs.TrySetCanceled(); });

                                try
                                {
                                    messageAdded = (sender, e) =>
                                    {
                                        this.MessageAdded -= messageAdded;
                                        _ = tcs.TrySetResult();
                                    };
                                    this.MessageAdded += messageAdded;

                                    // Checked again after subscribing, because a Send between the
                                    // first check and the subscription would raise the event
                                    // before any handler was attached.
                                    if (this.messages.IsEmpty)
                                    {
                                        var sw = Stopwatch.StartNew();
                                        // Waits in 100 ms slices so a disconnect is noticed
                                        // between slices; with HandshakeInterval at 500 this gives
                                        // about five slices, roughly half a second, before giving
                                        // up. Cancellation during this wait throws and ends the
                                        // client task.
                                        var isAdded = tcs.Task.Wait(100, token);
                                        this.logger.LogDebug("Wait new callback");
                                        while (tcpClient.Connected && !isAdded && sw.ElapsedMilliseconds < HandshakeInterval)
                                            isAdded = tcs.Task.Wait(100, token);

                                        sw.Stop();
                                        if (!tcpClient.Connected)
                                        {
                                            this.logger.LogDebug("Client is disconnected");
                                            break;
                                        }

                                        // On idle timeout it sends a keep-alive handshake with a
                                        // new EmptyResponse and requires the reply to carry the
                                        // same Id; otherwise the client is closed.
                                        if (!isAdded)
                                        {
                                            this.logger.LogDebug("Handshake with client");
                                            var handshake = new EmptyResponse();
                                            await messenger.Write(new RootEvent("Handshake", handshake)).ConfigureAwait(false);
                                            request = await messenger.Read<EventRequest>().ConfigureAwait(false);
                                            if (request.Handshake == null || request.Handshake.Id != handshake.Id)
                                            {
                                                _ = failCount++;
                                                tcpClient.Close();
                                                this.logger.LogWarning("No handshake from the client.");
                                                break;
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    // Whether a message was already queued or the wait ended by
                                    // timeout, disconnect or stop, no handler is left behind for a
                                    // later Send.
                                    this.MessageAdded -= messageAdded;
                                    tokenRegistration.Unregister();
                                }
                            }

                            // A message may be queued while the client is gone; skipping the
                            // dequeue here keeps the message for another client.
                            if (!tcpClient.Connected)
                                break;
                            // Another client task may dequeue first, in which case TryDequeue
                            // fails and the loop returns to waiting.
                            if (this.messages.TryDequeue(out var message) && message != null)
                            {
                                try
                                {
                                    this.logger.LogDebug("Sending new callback message");

                                    await messenger.Write(message).ConfigureAwait(false);
                                    // Delivery counts only when the reply is a confirmation whose
                                    // EventId equals the sent message's Id; anything else goes to
                                    // the catch.
                                    request = await messenger.Read<EventRequest>().ConfigureAwait(false);
                                    if (request.Confirmation == null || request.Confirmation.EventId != message.Id)
                                    {
                                        throw new InvalidOperationException("Delivery confirmation is failed.");
                                    }

                                    failCount = 0;
                                }
                                catch (Exception exception)
                                {
                                    _ = failCount++;
                                    // Puts the message back for another client before leaving the
                                    // loop.
                                    this.messages.Enqueue(message);
                                    this.logger.LogInformation(exception, "[CallbackPipe.Execute] Cannot write message to the TCP channel");
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the inner loop, including exceptions.
                        if (tcpClient.Connected)
                            tcpClient.Close();
                    }
                }
        }
    }
}

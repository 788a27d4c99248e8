/*
 * Runs a named-pipe server on a background task that delivers queued root messages to one
 * connected client and waits for each to be confirmed. Send enqueues a message and raises a
 * private event. Once a client connects and passes an initial handshake, the server loop waits on
 * that event. If nothing arrives within the handshake interval, it sends its own handshake to
 * check that the client is still alive. Each dequeued message is written, and the client's reply
 * must confirm that message's id, or the message is enqueued again. Nothing is delivered until
 * Start runs, and Stop clears the queue and disposes the pipe state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SDK.Core.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.IPC.Pipes;
using SDK.Core.IPC.Responses;

namespace SDK.Service.IPC.Pipes;

/// <inheritdoc />
internal sealed class CallbackPipe : PipeServerBase, IDisposable
{
    /// <summary>
    /// The inner loop throws once failCount exceeds this, which is on the fourth failure. The outer
    /// loop catches that and builds a new pipe instance.
    /// </summary>
    private const int FailCountLimit = 3;
    /// <summary>
    /// Milliseconds an idle connection waits for a queued message before it probes the client with
    /// a handshake.
    /// </summary>
    private const int HandshakeInterval = 500;
    /// <summary>
    /// Passed to PipeTypedMessenger as both of its timeout arguments.
    /// </summary>
    private const int PipeTimeout = 1100;
    private readonly ILogger<CallbackPipe> logger;
    /// <summary>
    /// Messages waiting for delivery. Send adds to the tail, the server loop removes from the head,
    /// and a message that fails delivery goes back to the tail.
    /// </summary>
    private readonly ConcurrentQueue<RootMessage> messages = new ConcurrentQueue<RootMessage>();
    /// <summary>
    /// Makes each enqueue and its MessageAdded notification happen together, so concurrent senders
    /// cannot interleave them.
    /// </summary>
    private readonly object sendLockObject = new object();
    private NamedPipeServerStream pipe;
    private PipeTypedMessenger<NamedPipeServerStream> pipeMessenger;
    private CancellationTokenSource cancelationTokenSource;
    /// <summary>
    /// Held around each write-and-confirm exchange in the server loop.
    /// </summary>
    private SemaphoreSlim semaphoreSlim;

    /// <inheritdoc />
    public CallbackPipe(ILogger<CallbackPipe> logger)
        : base(logger)
    {
        this.logger = logger;
        this.semaphoreSlim = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Raised by Send after each enqueue. The server loop attaches a one-shot handler to it so it
    /// wakes from its idle wait.
    /// </summary>
    private event EventHandler MessageAdded;

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancelling first lets the server loop leave its waits and stop before the messenger and
        // pipe are released.
        this.cancelationTokenSource?.Cancel();
        this.cancelationTokenSource?.Dispose();
        this.cancelationTokenSource = null;
        this.pipeMessenger?.Dispose();
        this.pipeMessenger = null;
        this.pipe?.Close();
        this.pipeMessenger = null;
        this.semaphoreSlim?.Dispose();
    }

    /// <inheritdoc />
    public override void Start()
    {
        // The returned task is not awaited, so the server loop keeps running in the background
        // until its token is cancelled by Stop or Dispose.
        this.StartTask();
    }

    /// <inheritdoc />
    public override void Stop()
    {
        // Undelivered messages are dropped before the pipe state is torn down.
        this.messages.Clear();
        this.Dispose();
    }

    /// <summary>
    /// Send root message.
    /// </summary>
    /// <param name="message">Root message.</param>
    internal void Send(RootMessage message)
    {
        lock (this.sendLockObject)
        {
            // Enqueue happens before the event so a woken server loop finds the message already
            // queued.
            this.messages.Enqueue(message);
            this.MessageAdded?.Invoke(this, new EventArgs());
        }
    }

    private async Task StartTask()
    {
        // Each start gets a fresh token source, because Dispose cancels and clears the previous
        // one.
        this.cancelationTokenSource = new CancellationTokenSource();
        this.semaphoreSlim = new SemaphoreSlim(1, 1);
        await this.Execute(this.cancelationTokenSource.Token).ConfigureAwait(false);
    }

    private Task Execute(CancellationToken token)
    {
        // The token is also given to Task.Run, so an already-cancelled token keeps the loop from
        // starting.
        return Task.Run(
            async () =>
            {
                // Outer loop: each pass creates a new pipe instance. Any exception escaping the
                // inner loop is logged and leads to a fresh instance until cancellation.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Unlimited server instances (-1), byte mode, asynchronous I/O, 1024-byte
                        // in and out buffers, and the access rules taken from Security.
                        using (this.pipe = NamedPipeServerStreamAcl.Create(this.PipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, this.Security, HandleInheritability.None, 0))
                        {
                            // Failures on this pipe instance. Only a confirmed delivery resets
                            // this to zero.
                            int failCount = 0;
                            while (!token.IsCancellationRequested)
                            {
                                // For example, counts 0 to 3 pass this check, but a fourth failure
                                // makes failCount 4 and the next pass throws.
                                if (failCount > FailCountLimit)
                                {
                                    throw new InvalidOperationException($"Fail count limit {FailCountLimit} is reached");
                                }

                                try
                                {
                                    if (!this.pipe.IsConnected)
                                    {
                                        // If cancellation interrupts this wait, continue returns
                                        // to the loop condition, which then ends the inner loop.
                                        await this.pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    continue;
                                }
                                catch (IOException ex)
                                {
                                    // An I/O error while waiting for a client counts as a failure,
                                    // and the loop then waits again.
                                    this.pipe.Disconnect();
                                    if (this.pipe.IsConnected)
                                    {
                                        this.logger.LogWarning(ex, $"[{nameof(CallbackPipe)}.{nameof(this.Execute)}] Client is disconnecting or connection was aborted");
                                    }
                                    else
                                    {
                                        this.logger.LogInformation(ex, $"[{nameof(CallbackPipe)}.{nameof(this.Execute)}] Client disconnected.");
                                    }

                                    failCount++;
                                    continue;
                                }

                                // A new messenger is created for each connection and kept in the
                                // field so Dispose can release it.
                                this.pipeMessenger = new PipeTypedMessenger<NamedPipeServerStream>(this.pipe, PipeTimeout, PipeTimeout, this.logger);

                                // Check handshake
                                var message = await this.pipeMessenger.Read<EventRequest>().ConfigureAwait(false);
                                // The first request from a newly connected client must carry a
                                // handshake, or the attempt counts as a failure. The reply echoes
                                // the client's handshake id.
                                if (message.Handshake == null)
                                {
                                    failCount++;
                                    this.logger.LogWarning("No handshake from the client.");
                                    continue;
                                }

                                // Response to handshake
                                await this.pipeMessenger.Write(new RootEvent("Handshake", new EmptyResponse { Id = message.Handshake.Id })).ConfigureAwait(false);

                                // Handshake to check for the client is still alive
                                while (this.pipe.IsConnected && !token.IsCancellationRequested)
                                {
                                    // Check is alive by handshake
                                    if (this.messages.IsEmpty)
                                    {
                                        // The idle wait uses a task source that completes when
                                        // Send raises MessageAdded and is cancelled when the token
                                        // is cancelled.
                                        EventHandler messageAdded = null;
                                        var taskCompletionSource = new TaskCompletionSource();
                                        var registration = token.Register(() => taskCompletionSource.TrySetCanceled());

                                        try
                                        {
                                            messageAdded = (sender, e) =>
                                                           {
                                                               // The handler removes itself so it fires at most
                                                               // once.
                                                               this.MessageAdded -= messageAdded;
                                                               taskCompletionSource.TrySetResult();
                                                           };

                                            this.MessageAdded += messageAdded;

                                            // The queue is checked again after subscribing,
                                            // because a message enqueued before the handler was
                                            // attached would raise no signal for this wait.
                                            if (this.messages.IsEmpty)
                                            {
                                                var stopwatch = Stopwatch.StartNew();

                                                // Polls in 100 ms slices so a disconnect is noticed.
                                                // The wait ends on a signal, on disconnect, or after
                                                // about 500 ms (HandshakeInterval).
                                                var result = taskCompletionSource.Task.Wait(100);
                                                while (this.pipe.IsConnected && (!result && stopwatch.ElapsedMilliseconds < HandshakeInterval))
                                                {
                                                    result = taskCompletionSource.Task.Wait(100);
                                                }

                                                stopwatch.Stop();

                                                if (!this.pipe.IsConnected)
                                                {
                                                    // The finally block still runs, and the liveness
                                                    // loop condition then fails because the pipe is
                                                    // disconnected.
                                                    continue;
                                                }

                                                // On a timeout with no message, the server sends its
                                                // own handshake. The client must answer with a
                                                // handshake carrying the same id.
                                                if (!result)
                                                {
                                                    var handshake = new EmptyResponse();
                                                    await this.pipeMessenger.Write(new RootEvent("Handshake", handshake)).ConfigureAwait(false);
                                                    message = await this.pipeMessenger.Read<EventRequest>().ConfigureAwait(false);
                                                    if (message.Handshake == null || message.Handshake.Id != handshake.Id)
                                                    {
                                                        // A missing or mismatched reply drops the connection
                                                        // and counts as a failure. The continue then ends
                                                        // the liveness loop.
                                                        failCount++;
                                                        this.pipe.Disconnect();
                                                        this.logger.LogWarning("No handshake from the client.");
                                                        continue;
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // Whether a message was already queued or the wait
                                            // ended by timeout, disconnect or stop, no handler is
                                            // left behind for a later Send.
                                            this.MessageAdded -= messageAdded;
                                            registration.Unregister();
                                        }
                                    }

                                    // Covers a disconnect that happened during the idle wait,
                                    // before any dequeue is attempted.
                                    if (!this.pipe.IsConnected)
                                    {
                                        break;
                                    }

                                    // Check activity
                                    if (this.messages.TryDequeue(out var rootMessage) && rootMessage != null)
                                    {
                                        var isTaken = false;
                                        try
                                        {
                                            // With Timeout.Infinite, WaitAsync returns true once
                                            // the semaphore is acquired. isTaken is set only then,
                                            // so the finally releases only what was taken.
                                            isTaken = await this.semaphoreSlim.WaitAsync(Timeout.Infinite).ConfigureAwait(false);

                                            if (this.pipeMessenger != null)
                                            {
                                                await this.pipeMessenger.Write(rootMessage).ConfigureAwait(false);
                                                message = await this.pipeMessenger.Read<EventRequest>().ConfigureAwait(false);
                                                // Delivery counts only when the reply is a
                                                // confirmation whose EventId equals the message id.
                                                // Any other reply throws into the catch below.
                                                if (message.Confirmation == null || message.Confirmation.EventId != rootMessage.Id)
                                                {
                                                    throw new InvalidOperationException("Delivery confirmation is failed.");
                                                }
                                            }

                                            failCount = 0;
                                        }
                                        catch (Exception ex)
                                        {
                                            // The message goes back to the tail, so it can end up
                                            // after messages sent later. The break leaves the
                                            // liveness loop, and the pipe is then disconnected.
                                            failCount++;
                                            this.messages.Enqueue(rootMessage);
                                            this.logger.LogInformation(ex, $"[{nameof(CallbackPipe)}.{nameof(this.Execute)}] Cannot write message to the pipe");
                                            break;
                                        }
                                        finally
                                        {
                                            if (isTaken)
                                            {
                                                this.semaphoreSlim.Release();
                                            }
                                        }
                                    }
                                }

                                // Disconnecting here makes the next pass of the inner loop wait
                                // for a fresh client connection.
                                if (this.pipe.IsConnected)
                                {
                                    this.pipe.Disconnect();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This also catches the fail-count limit exception. The using block has
                        // already disposed the pipe, so the next pass creates a new one.
                        this.logger.LogWarning(ex, "Pipe server is broken, recreate.");
                    }
                }

                // Reached only once the token has been cancelled.
                this.logger.LogInformation("Callback pipe thread stopped.");
            }, token);
    }
}

/*
 * Runs a background loop that connects to the helper's callback pipe, reads event messages one
 * after another and raises MessageReceived for each on the worker thread. If the connect fails or
 * a read throws, the error is swallowed and the loop connects again, until the token is cancelled.
 * Start launches the worker with a fresh token after an earlier cancel, and Stop cancels and
 * blocks until the loop signals it has ended. Handlers run on the worker, so a slow handler delays
 * the next read.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Microsoft.Extensions.Logging;
using SDK.Service.Tunnel.CyreTro.Pipe.Responses;

namespace SDK.Service.Tunnel.CyreTro.Pipe;

internal sealed class EventPipe : IDisposable
{
    /// <summary>
    /// Starts set so that Stop or a wait before any Start does not block; Start resets it and
    /// DoWork sets it when the loop ends.
    /// </summary>
    private readonly ManualResetEventSlim workerCompleted = new(true);
    private readonly ILogger logger;
    private readonly string pipeName;
    /// <summary>
    /// Replaced by Start after a cancel, so it cannot be readonly.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource = new();
    private readonly BackgroundWorker worker;

    public EventPipe(string pipeName, ILogger<EventPipe> logger)
    {
        this.pipeName = pipeName;
        this.logger = logger;
        worker = new BackgroundWorker();
        worker.DoWork += DoWork;
    }

    public event EventHandler<EventMessageEventArgs>? MessageReceived;

    public void Dispose()
    {
        // Ends the worker's loop without waiting for it as Stop does, because the owner may
        // dispose from a MessageReceived handler on the worker itself.
        if (!cancellationTokenSource.IsCancellationRequested)
        {
            cancellationTokenSource.Cancel();
        }

        workerCompleted.Dispose();
        cancellationTokenSource.Dispose();
        worker?.Dispose();
    }

    public void Start()
    {
        if (worker.IsBusy)
        {
            return;
        }

        // A token cancelled by an earlier Stop would end the new loop before its first connect.
        if (cancellationTokenSource.IsCancellationRequested)
        {
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
        }

        workerCompleted.Reset();
        worker.RunWorkerAsync();
    }

    public void Stop()
    {
        if (worker.IsBusy)
        {
            cancellationTokenSource.Cancel();
            worker.CancelAsync();
            // Blocks until DoWork sets the event.
            workerCompleted.Wait();
        }
    }

    private void DoWork(object? sender, DoWorkEventArgs e)
    {
        while (!e.Cancel && !cancellationTokenSource.IsCancellationRequested)
        {
            try
            {
                using var client = new CyreTroPipeClient(pipeName, logger);
                // Waits up to 5000 ms; on timeout the exception is swallowed and the outer loop
                // tries again.
                client.Connect(5000);
                while (client.IsConnected)
                {
                    var message = client.Read<EventMessage>(cancellationTokenSource.Token).GetAwaiter().GetResult();
                    if (message != null!)
                    {
                        logger.LogInformation("CyreTro event: State=" + message.State);
                        MessageReceived?.Invoke(this, new EventMessageEventArgs(message));
                    }
                }
            }
            catch
            {
            }
        }

        // Releases a Stop that is waiting.
        workerCompleted.Set();
    }
}

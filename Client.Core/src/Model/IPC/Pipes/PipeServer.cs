/*
 * Named-pipe server that answers one request per client connection on a background task. Start
 * creates a cancellation source and launches the loop, which waits for a client, reads one
 * message, passes the text to ControllerProvider.Execute, writes back any non-null reply and
 * disconnects. Stop cancels the source and blocks until the loop ends; Dispose calls Stop and
 * swallows anything it throws.
 */
namespace Client.Core.Model.IPC.Pipes
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;
    using JetBrains.Annotations;
    using Microsoft.Extensions.Logging;
    using SDK.Core.IPC;
    using SDK.Core.IPC.Pipes;
    using SDK.Core.IPC.Providers;

    /// <summary>A pipe network server</summary>
    internal sealed class PipeServer : PipeServerBase, IDisposable
    {
        private readonly ControllerProvider controllerProvider;
        private readonly ILogger<PipeServer> logger;
        private NamedPipeServerStream pipe;

        private CancellationTokenSource cancelationTokenSource;
        private Task backgroundTask;

        public PipeServer([NotNull] ControllerProvider controllerProvider, [NotNull] ILogger<PipeServer> logger) : base(logger)
        {
            this.logger = logger;
            this.controllerProvider = controllerProvider;
        }

        public void Dispose()
        {
            try
            {
                this.Stop();

                this.cancelationTokenSource?.Dispose();
                this.cancelationTokenSource = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// StartTask runs synchronously up to its first await, so cancelationTokenSource is already
        /// set when Start returns and Stop can cancel it.
        /// </summary>
        public override void Start()
        {
            this.backgroundTask = this.StartTask(this.PipeName);
        }

        public override void Stop()
        {
            if (this.backgroundTask != null)
            {
                // Cancelling ends WaitForConnectionAsync and the loop conditions; the resulting
                // cancellation exception surfaces from GetResult and is swallowed below.
                this.cancelationTokenSource?.Cancel();

                try
                {
                    // Blocks the caller until the background loop has finished and the pipe is
                    // disposed.
                    this.backgroundTask.GetAwaiter().GetResult();
                    this.backgroundTask = null;
                }
                catch
                {
                }

                this.cancelationTokenSource?.Dispose();
                this.cancelationTokenSource = null;
            }
        }

        private async Task StartTask(string pipeName)
        {
            this.cancelationTokenSource = new CancellationTokenSource();
            await this.Execute(pipeName, this.cancelationTokenSource.Token).ConfigureAwait(false);
        }

        private Task Execute(string pipeName, CancellationToken token)
        {
            return Task.Run(async () =>
            {
                // MaxAllowedServerInstances lets other server instances share the pipe name, and
                // message mode keeps each request a separate message. The using block disposes the
                // pipe once cancellation ends the outer loop.
                using (this.pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous, BUFFERSIZE, BUFFERSIZE, this.Security))
                {
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            if (!this.pipe.IsConnected)
                            {
                                await this.pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                            }
                        }
                        catch (IOException)
                        {
                            // A failed wait resets the instance and waits again instead of ending
                            // the loop.
                            this.pipe.Disconnect();

                            continue;
                        }

                        // In the normal path this runs once per connection, since the disconnect
                        // at the bottom ends it.
                        while (this.pipe.IsConnected && !token.IsCancellationRequested)
                        {
                            var pipeMessenger = new PipeMessenger<NamedPipeServerStream>(this.pipe);
                            string content;
                            try
                            {
                                content = await pipeMessenger.Read().ConfigureAwait(false);
                            }
                            catch (IOException)
                            {
                                // A client that closes before its request is read is dropped, so
                                // the instance can accept the next client.
                                this.pipe.Disconnect();

                                continue;
                            }

                            // A null reply means nothing is written back; the client is still
                            // disconnected.
                            var message = this.controllerProvider.Execute(content);

                            try
                            {
                                if (message != null)
                                {
                                    await pipeMessenger.Write(message).ConfigureAwait(false);
                                }
                            }
                            catch (Exception e)
                            {
                                // Write failures are only logged; if the client is still
                                // connected, the loop reads from it again.
                                this.logger.LogInformation(e, "[PipeServer.Execute] Cannot write message to the pipe");

                                continue;
                            }

                            if (this.pipe.IsConnected)
                            {
                                this.pipe.Disconnect();
                            }
                        }
                    }
                }
            }, token);
        }
    }
}

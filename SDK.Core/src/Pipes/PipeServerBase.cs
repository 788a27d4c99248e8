/*
 * Builds the access rules for a named pipe server and gives derived servers a start, stop and
 * restart cycle around one stored pipe name. The constructor fills Security with two rules.
 * Derived classes use Security, BUFFERSIZE and Logger when they create their pipes in Start and
 * tear them down in Stop. Restart works only after Start(string) has stored a name.
 */
using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace SDK.Core.IPC.Pipes;

public abstract class PipeServerBase
{
    protected const int BUFFERSIZE = 1024;

    private readonly ILogger<PipeServerBase> logger;

    protected PipeServerBase(ILogger<PipeServerBase> logger)
    {
        this.logger = logger;

        Security = new PipeSecurity();
        using var identity = WindowsIdentity.GetCurrent();
        // Local system stands in below whenever the current identity reports no owner or no user
        // SID.
        var local = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        // Grant the current owner (or local system) all rights
        var serviceRule = new PipeAccessRule(identity.Owner ?? local, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

        // Only the pipe's clients may read and write: the signed-in users when the service runs as
        // local system, else the user of this process
        var client = identity.IsSystem ? new SecurityIdentifier(WellKnownSidType.InteractiveSid, null) : identity.User ?? local;
        var clientRule = new PipeAccessRule(client, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
        Security.AddAccessRule(serviceRule);
        Security.AddAccessRule(clientRule);
    }

    public string PipeName { get; private set; } = string.Empty;

    protected PipeSecurity Security { get; }

    protected ILogger Logger => logger;

    public void Start(string pipeName)
    {
        PipeName = pipeName;
        Start();
    }

    public void Restart()
    {
        // With no stored name there is nothing to reopen, so calling Restart before Start(string)
        // does nothing.
        if (string.IsNullOrEmpty(PipeName)) return;

        Stop();

        try
        {
            // Each attempt waits one second after Stop. Only IOException is caught, and after two
            // failed attempts the pipe stays stopped with just two warnings logged.
            Thread.Sleep(1000);
            Start(PipeName);
        }
        catch (IOException e)
        {
            logger.LogWarning(e, "[PipeServerBase.Restart] Cannot restart the pipe \"{PipeName}\"", PipeName);

            try
            {
                Thread.Sleep(1000);
                Start(PipeName);
            }
            catch (IOException ex)
            {
                logger.LogWarning(ex, "[PipeServerBase.Restart] Cannot restart the pipe \"{PipeName}\"", PipeName);
            }
        }
    }

    public abstract void Start();
    public abstract void Stop();
}

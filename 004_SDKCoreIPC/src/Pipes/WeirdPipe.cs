using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace SDK.Core.IPC.Pipes;

public abstract class WeirdPipe
{
    protected const int BUFFERSIZE = 1024;

    private readonly ILogger<WeirdPipe> logger;

    protected WeirdPipe(ILogger<WeirdPipe> logger)
    {
        this.logger = logger;

        Security = new PipeSecurity();
        var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        var local = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        // Grant the current owner (or local system) all rights
        var serviceRule = new PipeAccessRule(WindowsIdentity.GetCurrent().Owner ?? local, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

        var everyoneRule = new PipeAccessRule(everyone, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
        Security.AddAccessRule(serviceRule);
        Security.AddAccessRule(everyoneRule);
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
        if (string.IsNullOrEmpty(PipeName)) return;

        Stop();

        try
        {
            Thread.Sleep(1000);
            Start(PipeName);
        }
        catch (IOException e)
        {
            logger.LogWarning(e, "[WeirdPipe.Restart] Cannot restart the pipe \"{PipeName}\"", PipeName);

            try
            {
                Thread.Sleep(1000);
                Start(PipeName);
            }
            catch (IOException ex)
            {
                logger.LogWarning(ex, "[WeirdPipe.Restart] Cannot restart the pipe \"{PipeName}\"", PipeName);
            }
        }
    }

    public abstract void Start();
    public abstract void Stop();
}

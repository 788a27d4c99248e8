namespace SDK.Core.IPC;

public interface IController
{
    ITopLevelMessage CreateMessage();
}

namespace SDK.Core.IPC;

public enum ResponseResult
{
    SUCCESS = 0,
    FAILURE
}

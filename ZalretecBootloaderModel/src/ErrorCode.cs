/*
 * Result codes for bootloader operations: zero means success and each failure has its own negative
 * value, which IBootloader exposes as ReturnCode.
 */
namespace Zalretec.Bootloader.Model
{
    public enum ErrorCode
    {
        OK = 0,
        UnknownError = -1,
        FileNotFound = -2,
        WrongCPU = -3,
        WrongHardware = -4,
        UnreachablePort = -5,
        InvalidArguments = -6,
        ComError = -7,
        AccessDenied = -8,
        CorruptedFile = -9,
        CommandRejected = -10,
        UnknownCPU = -11,
        InvalidPort = -12,
        CheckFailed = -13,
        NothingDone = -14,
        BootMode = -15
    }
}

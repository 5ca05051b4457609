/*
 * Lists the operation modes: OBD, boot, bench, programming and verifying a program.
 */
namespace DeviceCommunication
{
    public enum OperationMode
    {
        OPERATION_MODE_OBD,
        OPERATION_MODE_BOOT,
        OPERATION_MODE_BENCH,
        PROGRAMMING,
        VERIFY_PROGRAM
    }
}

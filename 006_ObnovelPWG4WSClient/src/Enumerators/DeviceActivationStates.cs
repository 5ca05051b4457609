/*
 * Device activation states: service unavailable, or registration and activation combinations.
 */
namespace Obnovel.PWG4.WS.Client.Enumerators
{
    public enum DeviceActivationStates
    {
        SERVICE_UNAVAILABLE = 0,
        NOT_REG_NOT_ACT = 1,
        REG_NOT_ACT = 2,
        NOT_REG_ACT = 3,
        REG_ACT = 4
    }
}

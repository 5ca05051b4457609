/*
 * Two-state peer result; ConnectionTestService treats anything but Up as an error.
 */
namespace AlienCommonResources.Model
{
    public enum PeerStatus
    {
        Up,
        Down
    }
}

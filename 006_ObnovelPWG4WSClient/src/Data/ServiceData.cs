namespace WSPWG4CommonResources.Data
{
    /// <summary>
    /// The device's subscription as the subscription service reports it.
    /// </summary>
    public class SubscriptionResult
    {
        public bool IsPaid { get; set; }
    }

    /// <summary>
    /// A VR file that the file service keeps for a device.
    /// </summary>
    public class VRFileObject
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Whether a protocol belongs to a group. PRTWSClient strips every quote before reading it,
    /// so it holds no string.
    /// </summary>
    public class IsInGroupResponse
    {
        public bool IsInGroup { get; set; }
    }
}

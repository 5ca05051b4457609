namespace AlienCommonResources.Model
{
    /// <summary>Whether a peer answered the connection test.</summary>
    public class PeerConnectionStatus
    {
        public PeerStatus Status { get; set; } = PeerStatus.Down;
    }

    /// <summary>A peer of SystemData.json: its address and, once tested, its status.</summary>
    public class AvailablePeer
    {
        public string Address { get; set; }
        public PeerConnectionStatus ConnectionStatus { get; set; }
    }
}

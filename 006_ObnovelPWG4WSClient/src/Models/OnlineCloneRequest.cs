namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// The request data for the Online cloning
    /// </summary>
    public class OnlineCloneRequest
    {
        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// The protocol identifier to activate
        /// </summary>
        public int ProtocolId { get; set; }

        /// <summary>
        /// The signature file of the request
        /// </summary>
        public FileWS Signature { get; set; } = new FileWS();

        /// <summary>
        /// The original backup of an ECU to pass on the request
        /// </summary>
        public FileWS OriginalBackup { get; set; } = new FileWS();

        /// <summary>
        /// The destination backup of an ECU to pass on the request
        /// </summary>
        public FileWS DestinationBackup { get; set; } = new FileWS();
    }
}

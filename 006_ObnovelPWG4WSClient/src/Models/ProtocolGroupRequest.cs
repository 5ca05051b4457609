namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// Request the protocol groups from the WebService
    /// </summary>
    public class ProtocolGroupRequest
    {
        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Identify the type of protocol group to retrieve
        /// </summary>
        public int ProtocolId { get; set; }
        /// <summary>
        /// Identifier of the protocol that we want to check against
        /// </summary>
        public int IdToCheck { get; set; }
        /// <summary>
        /// The signature file of the request
        /// </summary>
        public FileWS Signature { get; set; } = new FileWS();
    }
}

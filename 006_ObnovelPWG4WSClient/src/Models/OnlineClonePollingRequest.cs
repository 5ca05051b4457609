namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// The request to get the next state of a cloning process for a device
    /// </summary>
    public class OnlineClonePollingRequest
    {
        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// The identifier of the cloning process
        /// </summary>
        public int CloneId { get; set; }
        /// <summary>
        /// The signature file of the request
        /// </summary>
        public FileWS Signature { get; set; } = new FileWS();
    }
}

namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// The response of the request of cloning for a device
    /// </summary>
    public class CloneOnlineResponse
    {
        /// <summary>
        /// The state of the process
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// The description of the error
        /// </summary>
        public string ErrorDesc { get; set; }

        /// <summary>
        /// Indicates that the procedure has finished
        /// </summary>
        public bool HasFinished { get; set; }

        /// <summary>
        /// The backup of the ECU that will be created
        /// </summary>
        public string Backup { get; set; }
    }
}

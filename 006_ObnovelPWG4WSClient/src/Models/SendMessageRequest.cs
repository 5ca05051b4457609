namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// The request data for sending a message
    /// </summary>
    public class SendMessageRequest
    {
        /// <summary>
        /// Type of message represented by the constants in CommunCommunicationMessageType
        /// </summary>
        public string TypeDescription { get; set; }
        /// <summary>
        /// The object containing all the message that the contructor will use to create an instance from the TypeDescription
        /// </summary>
        public string Object { get; set; }
        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }
    }
}

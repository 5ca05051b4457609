namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// A file exchanged with the WebService
    /// </summary>
    public class FileWS
    {
        /// <summary>
        /// Data is serialized by Newtonsoft as a base64 string.
        /// </summary>
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
}

/*
 * Request body with serial number, several string fields, a signature file and the UseChecksumDLL
 * boolean. Json.NET keeps each property name, mixed case included, as the JSON key.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class CalculateChecksumRequest
    {
        public string sn { get; set; }
        public string namePrt { get; set; }
        public string guid { get; set; }
        public string needOri { get; set; }
        public string fixCks { get; set; }
        public FileWS signFile { get; set; }
        public string CVN { get; set; }
        public bool UseChecksumDLL { get; set; }
    }
}

/*
 * Serial number, guid and signature file for one request body.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class GetChecksumFileRequest
    {
        public string sn { get; set; }
        public string guid { get; set; }
        public FileWS signFile { get; set; }
    }
}

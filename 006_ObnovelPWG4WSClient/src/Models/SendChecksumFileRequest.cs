/*
 * Serial number, guid, signature file and the file being sent, both files as FileWS.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class SendChecksumFileRequest
    {
        public string sn { get; set; }
        public string guid { get; set; }
        public FileWS signFile { get; set; }
        public FileWS fileSent { get; set; }
    }
}

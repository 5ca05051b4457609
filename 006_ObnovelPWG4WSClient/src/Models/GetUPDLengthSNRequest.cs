/*
 * Serial number, package string, signature file, boot flag and integer firmware version for one
 * request.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class GetUPDLengthSNRequest
    {
        public string sn { get; set; }
        public string package { get; set; }
        public FileWS signFile { get; set; }
        public bool isBoot { get; set; }
        public int fmwVersion { get; set; }
    }
}

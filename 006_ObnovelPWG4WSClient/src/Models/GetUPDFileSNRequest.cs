/*
 * Same fields as GetUPDLengthSNRequest plus a packageType string: serial, package, signature, boot
 * flag and firmware version.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class GetUPDFileSNRequest
    {
        public string sn { get; set; }
        public string package { get; set; }
        public FileWS signFile { get; set; }
        public string packageType { get; set; }        
        public bool isBoot { get; set; }
        public int fmwVersion { get; set; }
    }
}

/*
 * Serial number, version and signature file. signFile starts as an empty FileWS, not null.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class AbilBOOTRequest
    {
        public string sn { get; set; }
        public string version { get; set; }
        public FileWS signFile { get; set; } = new FileWS();
    }
}

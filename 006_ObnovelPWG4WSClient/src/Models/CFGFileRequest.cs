/*
 * JSON body that GetCFGData and RemoveCFGData post to identify a device.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
	public class CFGFileRequest
	{
		public string sn { get; set; }
		public FileWS signFile { get; set; }
	}
}

/*
 * Properties here are PascalCase, unlike the sn-style models, so the serialized JSON keys are
 * PascalCase too.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
	public class RecoveryRequest
	{
		public string SerialNumber { get; set; }
		public string Package { get; set; }
		public FileWS SignFile { get; set; }
		public string PackageType { get; set; }
		public string Environment { get; set; }
		public int FmwVersion { get; set; }
	}
}

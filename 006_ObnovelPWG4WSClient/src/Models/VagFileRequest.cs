namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// SignFile and File have no default and serialize as null when left unset.
	/// </summary>
	public class VagFileRequest
	{
		public string sn { get; set; }
		public FileWS SignFile { get; set; }
		public FileWS File { get; set; }
		public string Family { get; set; }

		/// <summary>
		/// Get information if the type must be print us TransMaster or TransMasterSlave
		/// </summary>
		public bool IsSlave { get; set; }
	}
}

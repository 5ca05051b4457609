namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// The request data for the sending the version of a device from a serial number
	/// </summary>
	public class SaveVersionRequest
	{
		/// <summary>
		/// Serial number of the device
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// The version of the device
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// The OS type of the device
		/// </summary>
		public string OS { get; set; }

		/// <summary>
		/// The signature file of the request
		/// </summary>
		public FileWS Signature { get; set; } = new FileWS();
	}
}

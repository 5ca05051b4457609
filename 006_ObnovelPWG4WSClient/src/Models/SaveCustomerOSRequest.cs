namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// The request data for the sending the custom OS
	/// </summary>
	public class SaveCustomerOSRequest
	{
		/// <summary>
		/// Serial number of the device
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// The os configured
		/// </summary>
		public string OS { get; set; }

		/// <summary>
		/// The signature file of the request
		/// </summary>
		public FileWS Signature { get; set; } = new FileWS();
	}
}

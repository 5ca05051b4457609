namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// The request data for the seed and key exchange of a device from a serial number
	/// </summary>
	public class SeedAndKeyRequest
	{
		/// <summary>
		/// Serial number of the device
		/// </summary>
		public string SerialNumber { get; set; }
		/// <summary>
		/// The random number
		/// </summary>
		public int RandomNumber { get; set; }
		/// <summary>
		/// The signature file of the request
		/// </summary>
		public FileWS Signature { get; set; } = new FileWS();
		/// <summary>
		/// The message received
		/// </summary>
		public FileWS InMessage { get; set; } = new FileWS();
	}
}

namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// The request data for the sending the temperature of a device from a serial number
	/// </summary>
	public class SaveTemperatureRequest
	{
		/// <summary>
		/// Serial number of the device
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// The temperature to send
		/// </summary>
		public decimal Temperature { get; set; }

		/// <summary>
		/// The signature file of the request
		/// </summary>
		public FileWS Signature { get; set; } = new FileWS();
	}
}

namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// Request the registration to the SSO service
	/// </summary>
	public class SSORegistrationRequest
	{
		/// <summary>
		/// Serial number of the device
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// The signature file of the request
		/// </summary>
		public FileWS Signature { get; set; } = new FileWS();
	}
}

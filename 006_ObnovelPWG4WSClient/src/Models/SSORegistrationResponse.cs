namespace Obnovel.PWG4.WS.Client.Models
{
	/// <summary>
	/// The service will answer with an object, the json of the object will contain a flag to indicate is the device is registered and the token to interact in the SSO environment
	/// </summary>
	public class SSORegistrationResponse
	{
		/// <summary>
		/// Boolean flag to indicate is the device is registered
		/// </summary>
		public bool IsRegistered { get; set; }

		/// <summary>
		/// The token to let devices interact with the SSO environment
		/// </summary>
		public string Token { get; set; }
	}
}

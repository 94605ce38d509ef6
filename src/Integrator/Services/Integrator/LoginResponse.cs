/*
 * Success body of the login call, holding the numeric account id.
 */
using Newtonsoft.Json;

namespace Integrator.Services.Integrator
{
	public class LoginResponse
	{
		public int AccountId { get; set; }
	}
}

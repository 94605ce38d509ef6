/*
 * An account number with its key; GetKey returns the key unchanged, and the parameterless
 * constructor gives the JSON deserializer an empty object to fill.
 */
namespace Integrator.Settings
{
    public class LoginSettings
    {
        public int AccountId { get; set; }

        public string ApiKey { get; set; }

        public LoginSettings()
        {
        }

        public LoginSettings(int accountId, string apiKey)
        {
            AccountId = accountId;
            ApiKey = apiKey;
        }

        public string GetKey()
        {
            return ApiKey;
        }
    }
}

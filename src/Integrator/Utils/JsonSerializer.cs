/*
 * Thin wrappers over Newtonsoft's JsonConvert with its default settings; AppSettingsManager stores
 * settings files through them.
 */
using Newtonsoft.Json;

namespace Integrator.Utils
{
    public static class JsonSerializer
    {
        public static string JsonSerialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

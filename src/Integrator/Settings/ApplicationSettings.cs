/*
 * Holds the API base address, with a local default when none is saved.
 */
namespace Integrator.Settings
{
    public class ApplicationSettings
    {
        public string ApiUrl { get; set; } = "http://localhost:5000/";
    }
}

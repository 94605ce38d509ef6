using System.IO;

namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    /// <summary>
    /// An export file held open, with no sharing, while it is imported.
    /// </summary>
    public class OpenedFile
    {
        public string Path { get; set; }

        public Stream Stream { get; set; }
    }
}

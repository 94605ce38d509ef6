using System;

namespace Integrator.Services.Exchange.OneC.Models.Import
{
    /// <summary>
    /// Asks for the import after LastImport, or with none the first one from MinDate on.
    /// </summary>
    public class ImportRequest
    {
        public Guid? LastImport { get; set; }

        public DateTime? MinDate { get; set; }
    }
}

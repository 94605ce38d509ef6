using System;

namespace Integrator.Services.Exchange.OneC.Models.Import
{
    /// <summary>
    /// Data is null when the server has no newer import.
    /// </summary>
    public class ImportResponse
    {
        public Guid Id { get; set; }

        public ImportData Data { get; set; }
    }
}

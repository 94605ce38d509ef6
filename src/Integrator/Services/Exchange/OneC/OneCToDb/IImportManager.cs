/*
 * Internal contract that takes one ExportData object to import.
 */
using Integrator.Services.Exchange.OneC.Models.Export;

namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    interface IImportManager
    {
        void Import(ExportData data);
    }
}

/*
 * Persisted exchange options, with helpers that derive the file names the exchange reads and
 * writes.
 */
using System;
using System.IO;
using Integrator.Services.Exchange.OneC.Models.Import;

namespace Integrator.Settings
{
    public class IntegrationSettings
    {
        public int ExchangeType { get; set; }

        /// <summary>
        /// New settings, and saved JSON that lacks this field, start at V31.
        /// </summary>
        public OneCProtocolVersion ProtocolVersion { get; set; } = OneCProtocolVersion.V31;

        public DateTime? InitialLoadDate { get; set; }

        public bool WriteDeviceDataToReport { get; set; }

        public bool ShouldClearStoredImportData { get; set; }

        public string FolderPath { get; set; }

        public string ExportFileName { get; set; }

        public string ImportFileName { get; set; }

        /// <summary>
        /// Never null on a new object, though saved JSON with an explicit null sets it to null.
        /// </summary>
        public ShtrihMIntegrationSettings ShtrihM { get; set; } = new ShtrihMIntegrationSettings();

        public string GetImportFileName()
        {
            return WithXmlExtension(ImportFileName);
        }

        public string GetExportFileName()
        {
            return WithXmlExtension(ExportFileName);
        }

        /// <summary>
        /// The name as typed, since the accounting side may write its export without the extension.
        /// </summary>
        public string GetExportFileName2()
        {
            return ExportFileName;
        }

        private static string WithXmlExtension(string fileName)
        {
            // Only a missing extension gets .xml: "goods" becomes "goods.xml", "goods.txt" stays
            // as it is, and a null name gives just ".xml".
            return Path.HasExtension(fileName) ? fileName : fileName + ".xml";
        }
    }
}

/*
 * Options nested inside IntegrationSettings; ImportMode is a plain int, so nothing restricts it to
 * the defined modes.
 */
using System;

namespace Integrator.Settings
{
    public class ShtrihMIntegrationSettings
    {
        public string ExportFilePath { get; set; }

        public string ExportFlagFilePath { get; set; }

        public int ImportMode { get; set; }

        public string ImportFolderPath { get; set; }

        public bool ShouldClearStoredImportData { get; set; }

        public DateTime? InitialLoadDate { get; set; }
    }
}

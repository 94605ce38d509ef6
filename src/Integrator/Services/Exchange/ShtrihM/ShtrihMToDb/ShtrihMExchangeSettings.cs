/*
 * File exchange settings: the flag file and import file paths, the export folder, and timings in
 * milliseconds. Polling waits 30 seconds normally and 60 seconds after errors or imports.
 */
using System;

namespace Integrator.Services.Exchange.ShtrihM.ShtrihMToDb
{
	[Serializable]
	public class ShtrihMExchangeSettings
	{
		public string FlagFilePath { get; set; }
		public string ImportFilePath { get; set; }
		public string ExportFolderPath { get; set; }
		public int TimeoutOpenFileGoods { get; set; } = 60_000;
		public int FilePollingInterval { get; set; } = 30_000;
		public int PollingErrorInterval { get; set; } = 60_000;
	}
}

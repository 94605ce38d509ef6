/*
 * Body of the kkmoffline initial-import lookup; ImportId is null when the server sends none.
 */
using System;
using Newtonsoft.Json;

namespace Integrator.Services.Integrator
{
	public class InitialImportResponse
	{
		public Guid? ImportId { get; set; }
	}
}

/*
 * Immutable description of a query: a QueryType plus an int pair and a date pair. Each constructor
 * fills only the pairs it takes and leaves the rest at their defaults, 0 and DateTime.MinValue.
 */
using System;

namespace Integrator.Services.Exchange.ShtrihM.Models.Import
{
	public class FlagFileQuery
	{
		public QueryType Type { get; }
		public DateTime Param1Date { get; }
		public DateTime Param2Date { get; }
		public int Param1Int { get; }
		public int Param2Int { get; }

		public FlagFileQuery(QueryType type)
		{
			Type = type;
		}

		public FlagFileQuery(QueryType type, int param1Int, int param2Int)
		{
			Type = type;
			Param1Int = param1Int;
			Param2Int = param2Int;
		}

		public FlagFileQuery(QueryType type, DateTime param1Date, DateTime param2Date)
		{
			Type = type;
			Param1Date = param1Date;
			Param2Date = param2Date;
		}

		/// <summary>
		/// Only constructor that fills both pairs.
		/// </summary>
		public FlagFileQuery(QueryType type, int param1Int, int param2Int, DateTime param1Date, DateTime param2Date)
		{
			Type = type;
			Param1Int = param1Int;
			Param2Int = param2Int;
			Param1Date = param1Date;
			Param2Date = param2Date;
		}
	}
}

/*
 * Exception with the usual constructor set, so a message and an inner cause can be attached when
 * it is thrown.
 */
using System;
using System.Runtime.Serialization;

namespace App.GoodsUploading.Exchange.ShtrihM
{
	internal class ReportLineParsingException : Exception
	{
		public ReportLineParsingException()
		{
		}

		public ReportLineParsingException(string message)
			: base(message)
		{
		}

		public ReportLineParsingException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// Rebuilds the exception from serialized data.
		/// </summary>
		protected ReportLineParsingException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

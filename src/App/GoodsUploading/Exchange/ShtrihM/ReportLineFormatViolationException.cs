/*
 * Exception with the standard four constructors, so callers can raise it with a message, an inner
 * cause, or neither.
 */
using System;
using System.Runtime.Serialization;

namespace App.GoodsUploading.Exchange.ShtrihM
{
	internal class ReportLineFormatViolationException : Exception
	{
		public ReportLineFormatViolationException()
		{
		}

		public ReportLineFormatViolationException(string message)
			: base(message)
		{
		}

		public ReportLineFormatViolationException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// Serialization constructor restores the state saved by the base Exception.
		/// </summary>
		protected ReportLineFormatViolationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

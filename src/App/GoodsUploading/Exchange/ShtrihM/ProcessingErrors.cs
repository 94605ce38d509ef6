/*
 * Immutable record of one failed input line: its number, text, message and the exception raised,
 * all fixed at construction.
 */
using System;

namespace App.GoodsUploading.Exchange.ShtrihM
{
    public class ProcessingErrors
    {
        public int LineNumber { get; }
        public string LineText { get; }
        public string Message { get; }
        public Exception Exception { get; }

        public ProcessingErrors(int lineNumber, string lineText, string message, Exception exception)
        {
            LineNumber = lineNumber;
            LineText = lineText;
            Message = message;
            Exception = exception;
        }
    }
}

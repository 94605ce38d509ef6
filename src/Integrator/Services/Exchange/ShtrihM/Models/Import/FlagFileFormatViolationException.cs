/*
 * Exception thrown by FlagFileContent.ValidateContent when a flag file's first line either gives a
 * commands count unequal to the shablons count or matches neither accepted format.
 */
using System;
using System.Runtime.Serialization;

namespace Integrator.Services.Exchange.ShtrihM.Models.Import
{
    /// <summary>
    /// Исключение базового распознавателя недействительности формата флаг-файла
    /// </summary>
    [Serializable]
    public class FlagFileFormatViolationException : Exception
    {
        public FlagFileFormatViolationException()
        {
        }

        public FlagFileFormatViolationException(string message) : base(message)
        {
        }

        public FlagFileFormatViolationException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, as the [Serializable] attribute requires.
        /// </summary>
        protected FlagFileFormatViolationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

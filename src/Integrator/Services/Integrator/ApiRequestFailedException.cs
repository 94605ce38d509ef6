/*
 * Thrown for non-success HTTP responses from the integration API. Its message is "code, phrase"
 * followed by the response body on a new line.
 */
using System;

namespace Integrator.Services.Integrator
{
	[Serializable]
	public class ApiRequestFailedException : Exception
	{
		public int StatusCode { get; }
		public string ResponsePhrase { get; }
		public string ResponseBody { get; }

		public ApiRequestFailedException(int statusCode, string responsePhrase, string responseBody)
			: base($"{statusCode}, {responsePhrase}{Environment.NewLine}{responseBody}")
		{
			StatusCode = statusCode;
			ResponsePhrase = responsePhrase;
			ResponseBody = responseBody;
		}
	}
}

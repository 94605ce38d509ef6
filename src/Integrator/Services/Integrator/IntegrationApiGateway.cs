/*
 * Thin HTTP client for the integration API. Each call sends the API key in an X-ApiKey header to a
 * path relative to the base URL, reads the whole body as a string, and deserializes it on success.
 * On a non-success status it throws ApiRequestFailedException with the status, reason and body.
 * One HttpClient is created per gateway and shared by all its calls.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Integrator.Services.Exchange.OneC.Models.Export;
using Integrator.Services.Exchange.OneC.Models.Import;
using Integrator.Utils;
using OneCIntegrator.Models.ShtrihM;

namespace Integrator.Services.Integrator
{
	public class IntegrationApiGateway
	{
		private readonly HttpClient _client;

		public IntegrationApiGateway(string url)
		{
			// The proxy is disabled, so requests go straight to the server whatever the system
			// proxy settings are.
			var httpClientHandler = new HttpClientHandler
									{
										UseProxy = false,
										Proxy = null
									};

			// Relative paths resolve by standard URI rules: a base without a trailing slash loses
			// its last segment, so a base ending in ".../api" turns "login" into ".../login".
			_client = new HttpClient(httpClientHandler)
					  {
						  BaseAddress = new Uri(url)
					  };
		}

		public async Task<LoginResponse> Login(string apiKey)
		{
			// The key is put on the content headers because PostAsync takes no request headers.
			var content = new StringContent("Hello!", System.Text.Encoding.UTF8);
			content.Headers.Add("X-ApiKey", apiKey);
			// No cancellation token is passed, so a hanging login can only end through the
			// client's own timeout.
			var response = await _client.PostAsync("login", content);
			var responseText = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
				return JsonSerializer.JsonDeserialize<LoginResponse>(responseText);
			
			throw new ApiRequestFailedException((int) response.StatusCode, response.ReasonPhrase, responseText);
		}

		public async Task SendData(string apiKey, Guid requestId, string data, CancellationToken cancellationToken)
		{
			var content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
			content.Headers.Add("X-ApiKey", apiKey);
			// requestId forms the last path segment.
			var response = await _client.PostAsync("kkmoffline/export/" + requestId, content, cancellationToken);
			var responseText = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
				return;

			throw new ApiRequestFailedException((int) response.StatusCode, response.ReasonPhrase, responseText);
		}

		public async Task SendDataShtrihM(string apiKey, Guid requestId, string data, CancellationToken cancellationToken)
		{
			var content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
			content.Headers.Add("X-ApiKey", apiKey);
			var response = await _client.PostAsync("shtrih/export/" + requestId, content, cancellationToken);
			var responseText = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
				return;

			throw new ApiRequestFailedException((int)response.StatusCode, response.ReasonPhrase, responseText);
		}

		/// <summary>
		/// Returns the server's import Id together with the imported data.
		/// </summary>
		public async Task<(Guid, ImportData)> LoadData(string apiKey, Guid? lastImport, DateTime? initialDate, CancellationToken cancellationToken)
		{
			var data = new ImportRequest
					   {
						   LastImport = lastImport,
						   MinDate = initialDate
					   };
			var content = new StringContent(JsonSerializer.JsonSerialize(data), System.Text.Encoding.UTF8, "application/json");
			content.Headers.Add("X-ApiKey", apiKey);
			// The trailing slash in the path is part of the request as sent.
			var response = await _client.PostAsync("kkmoffline/import/", content, cancellationToken);
			var responseText = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
			{
				var resData = JsonSerializer.JsonDeserialize<ImportResponse>(responseText);
				return (resData.Id, resData.Data);
			}

			throw new ApiRequestFailedException((int)response.StatusCode, response.ReasonPhrase, responseText);
		}

		public async Task<ShtrihMImportResponse> LoadDataShtrihM(string apiKey, long lastId, CancellationToken cancellationToken)
		{
			// The body is empty; the only parameter is lastId in the path.
			var content = new StringContent("", System.Text.Encoding.UTF8, "application/json");
			content.Headers.Add("X-ApiKey", apiKey);
			var response = await _client.PostAsync("shtrih/import/" + lastId, content, cancellationToken);
			var responseText = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
				return JsonSerializer.JsonDeserialize<ShtrihMImportResponse>(responseText);

			throw new ApiRequestFailedException((int)response.StatusCode, response.ReasonPhrase, responseText);
		}

		public async Task<long?> GetInitialShtrihMImportId(string apiKey, DateTime initialLoadDate, CancellationToken cancellationToken)
		{
			// The date is sent as Unix seconds, taken as UTC when its Kind is Utc (one day after
			// the epoch gives 86400). The caller converts to universal time first. A GET has no
			// content, so the key goes on the request headers.
			using var message = new HttpRequestMessage(HttpMethod.Get, $"shtrih/import/initial/{new DateTimeOffset(initialLoadDate).ToUnixTimeSeconds()}");
			message.Headers.Add("X-ApiKey", apiKey);
			var response = await _client.SendAsync(message, cancellationToken);
			var content = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
				return JsonSerializer.JsonDeserialize<ShtrihMInitialImportResponse>(content).ImportId;

			throw new ApiRequestFailedException((int) response.StatusCode, response.ReasonPhrase, content);
		}

		public async Task<Guid?> GetInitialOneCImportId(string apiKey, DateTime initialLoadDate, CancellationToken cancellationToken)
		{
			// Same encoding as the ShtrihM lookup, on the kkmoffline path, returning a Guid rather
			// than a numeric Id.
			using var message = new HttpRequestMessage(HttpMethod.Get, $"kkmoffline/import/initial/{new DateTimeOffset(initialLoadDate).ToUnixTimeSeconds()}");
			message.Headers.Add("X-ApiKey", apiKey);
			var response = await _client.SendAsync(message, cancellationToken);
			var content = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
				return JsonSerializer.JsonDeserialize<InitialImportResponse>(content).ImportId;

			throw new ApiRequestFailedException((int)response.StatusCode, response.ReasonPhrase, content);
		}
	}
}

/*
 * Checks login against a server that TestFolder starts: the folder's API key gives back its
 * account id, and any other key fails with status 401.
 */
using System.Threading.Tasks;
using Integrator.Services.Integrator;
using Xunit;

namespace Integrator.Tests
{
    public class LoginTests
    {
        [Fact]
        public async Task KnownKeyGivesItsAccountAndUnknownKeyIsRefused()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            var api = new IntegrationApiGateway(folder.AppSettings.ApiUrl);

            // Login returns an object whose AccountId is read here.
            Assert.Equal(TestFolder.AccountId, (await api.Login(TestFolder.ApiKey)).AccountId);
            var e = await Assert.ThrowsAsync<ApiRequestFailedException>(() => api.Login("unknown"));
            Assert.Equal(401, e.StatusCode);
        }
    }
}

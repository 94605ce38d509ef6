using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Integrator.Services.Exchange;
using Integrator.Settings;
using Microsoft.AspNetCore.Builder;

namespace Integrator.Tests
{
    /// <summary>
    /// A temp folder with a Storage in it and, on demand, the stand-in server on a free loopback
    /// port with its data in "server"; and a way to run a job until its first pass shows.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "integrator-tests", Guid.NewGuid().ToString("N"));

        public const string ApiKey = "test-key";
        public const int AccountId = 42;

        private Storage.Storage _storage;
        private WebApplication _server;

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public Storage.Storage Storage => _storage ??= Integrator.Storage.Storage.OpenAt(File("data.db"));

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public string ServerData => File("server");

        public ApplicationSettings AppSettings { get; private set; }

        public LoginSettings Login { get; } = new LoginSettings(AccountId, ApiKey);

        public async Task StartServer()
        {
            Directory.CreateDirectory(ServerData);
            System.IO.File.WriteAllText(System.IO.Path.Combine(ServerData, "keys.txt"), ApiKey + ";" + AccountId);
            _server = IntegrationServer.StubServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", ServerData });
            await _server.StartAsync();
            AppSettings = new ApplicationSettings { ApiUrl = _server.Urls.First() + "/" };
        }

        public void Dispose()
        {
            _server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _storage?.Dispose();
            Directory.Delete(Path, true);
        }

        /// <summary>
        /// Starts the job, waits until the condition on its log holds (or the time passes), then
        /// stops it and awaits Stop(). The log holds the lines the job logged, errors marked "!".
        /// </summary>
        public static async Task<List<string>> RunUntil(IJob job, Func<List<string>, bool> condition, double seconds = 20)
        {
            var log = new List<string>();
            job.LogNormal += m => { lock (log) log.Add(m); };
            job.LogError += m => { lock (log) log.Add("!" + m); };
            job.Start();
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                lock (log)
                    if (condition(log))
                        break;
                await Task.Delay(50);
            }

            await job.Stop();
            lock (log) return new List<string>(log);
        }
    }
}

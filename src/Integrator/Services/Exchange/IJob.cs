/*
 * Job contract: Start, an awaitable Stop, and events carrying normal and error log text.
 */
using System;
using System.Threading.Tasks;

namespace Integrator.Services.Exchange
{
    public interface IJob
    {
        void Start();

        Task Stop();

        event Action<string> LogNormal;
        
        event Action<string> LogError;
    }
}

/*
 * Declares a sink that takes error text as a string.
 */
namespace Integrator.Services.Exchange
{
    public interface IErrorLog
    {
        void Log(string error);
    }
}

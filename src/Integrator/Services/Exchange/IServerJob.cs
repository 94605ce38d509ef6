/*
 * Extends IJob with parameterless failure events, plus one event passing an int and string.
 */
using System;
namespace Integrator.Services.Exchange
{
    public interface IServerJob : IJob
    {
        event Action ReportBadRequestError;
        event Action ReportAuthError;
        event Action<int, string> ReportHttpError;

        event Action ReportUnexpectedError;
    }

}

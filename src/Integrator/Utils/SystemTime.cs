using System;

namespace Integrator.Utils
{
    /// <summary>
    /// The clock the exchange code reads; tests may replace it.
    /// </summary>
    public static class SystemTime
    {
        public static Func<DateTime> Now = () => DateTime.Now;
    }
}

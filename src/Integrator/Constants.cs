/*
 * Holds one shared fixed delay of 700 milliseconds.
 */
using System;

namespace Integrator
{
    public class Constants
    {
        public static readonly TimeSpan UserFriendlyFlickerDelay = TimeSpan.FromMilliseconds(700);
    }
}

/*
 * Two int constants, zero and one; not an enum, so nothing limits other values.
 */
namespace Integrator.Settings
{
    public static class ShtrihExchangeModes
    {
        public const int OnFlagFile = 0;
        public const int OnDataAvailable = 1;
    }
}

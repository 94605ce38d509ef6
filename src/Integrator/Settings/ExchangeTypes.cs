/*
 * Plain int constants, not an enum, so an unlisted number is accepted silently.
 */
namespace Integrator.Settings
{
    public static class ExchangeTypes
    {
        public const int OneC = 0;
        public const int ShtrihM = 1;
    }
}

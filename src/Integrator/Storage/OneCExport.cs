/*
 * Adds no columns; being its own type, it gets its own table.
 */
namespace Integrator.Storage
{
    public class OneCExport : ExchangeRecord
    {
    }
}

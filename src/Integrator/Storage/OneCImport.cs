/*
 * Empty subclass, so SQLite-net maps the shared columns to a separate table.
 */
namespace Integrator.Storage
{
    public class OneCImport : ExchangeRecord
    {
    }
}

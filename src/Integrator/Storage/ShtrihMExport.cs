/*
 * Only its type name differs, and that gives it a separate table.
 */
namespace Integrator.Storage
{
    public class ShtrihMExport : ExchangeRecord
    {
    }
}

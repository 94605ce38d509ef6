using System.Runtime.CompilerServices;
using System.Text;

namespace Integrator.Tests
{
    internal static class ModuleInit
    {
        /// <summary>
        /// Windows-1251 is built into .NET Framework, not into .NET 10.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}

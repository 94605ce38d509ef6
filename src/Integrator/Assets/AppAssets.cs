/*
 * Declares an empty class whose constructor does nothing.
 */
using System.Windows;

namespace Integrator.Assets
{
    public class AppAssets
    {
        public AppAssets()
        {
        }
    }
}

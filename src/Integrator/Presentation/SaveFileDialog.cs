/*
 * Binds the generic file dialog wrapper to the platform save-file dialog and adds no members of
 * its own.
 */
using Microsoft.Win32;

namespace Integrator.Presentation
{
	public class SaveFileDialog : FileDialog<Microsoft.Win32.SaveFileDialog>
	{
	}
}

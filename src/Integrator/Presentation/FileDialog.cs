/*
 * Wraps the platform file and folder pickers behind small classes that expose only a title, a path
 * and a show call returning bool, so callers never handle nullable or enum dialog results.
 * FileDialog<T> creates one dialog of the given type per instance and forwards its properties to
 * it, and FolderOpenDialog does the same for the Windows Forms folder browser.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace Integrator.Presentation
{
	public abstract class FileDialog<T> where T : Microsoft.Win32.FileDialog, new()
	{
		T dialog = new T();

		public bool ShowDialog()
		{
			// The platform call returns bool?, and a null result counts as false, the same as a
			// cancel.
			return dialog.ShowDialog().GetValueOrDefault();
		}

		public string Title
		{
		    get => dialog.Title;
		    set => dialog.Title = value;
		}

	    public string Filter
	    {
	        get => dialog.Filter;
	        set => dialog.Filter = value;
	    }

	    public string FileName
	    {
	        get => dialog.FileName;
	        set => dialog.FileName = value;
	    }
	}

    public class FolderOpenDialog
    {
        readonly System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            ShowNewFolderButton = true
        };

        public bool ShowDialog()
        {
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            // Only OK counts as a selection; Cancel or any other result gives false.
            return result == DialogResult.OK;
        }

        public string Title
        {
            get { return dialog.Description; }
            set { dialog.Description = value; }
        }

        public string FolderPath
        {
            get { return dialog.SelectedPath; }
            set { dialog.SelectedPath = value; }
        }
    }
}

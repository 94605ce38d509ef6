/*
 * Shows a folder picker. Only an OK result copies the chosen path into FolderPath and returns
 * true; any other result returns false and leaves FolderPath as it was.
 */
using System.Windows.Forms;

public class FolderOpenDialog
{
    private FolderBrowserDialog _dialog;

    public string FolderPath { get; private set; }

    public string Title { get; set; }

    /// <summary>
    /// Each call builds a new dialog titled with the current Title and disposes it on both return
    /// paths.
    /// </summary>
    public bool ShowDialog()
    {
        _dialog = new FolderBrowserDialog();
        _dialog.ShowNewFolderButton = true;
        _dialog.Description = Title;
        var actionResult = _dialog.ShowDialog();
        switch (actionResult)
        {
            case DialogResult.OK:
                FolderPath = _dialog.SelectedPath;
                break;
            default:
                _dialog.Dispose();
                return false;
        }

        _dialog.Dispose();
        return true;
    }
}

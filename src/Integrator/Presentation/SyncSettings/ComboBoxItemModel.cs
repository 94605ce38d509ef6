/*
 * Holds one combo box choice: an integer value paired with its display name, both fixed at
 * construction.
 */
namespace Integrator.Presentation.SyncSettings
{
    public class ComboBoxItemModel : NotifyPropertyChanged
    {
        public int Value { get; }
        public string Name { get; }

        public ComboBoxItemModel(int value, string name)
        {
            Value = value;
            Name = name;
        }
    }
}

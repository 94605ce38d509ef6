namespace Integrator.Presentation.SyncSettings
{
    /// <summary>
    /// Immutable value and display name pair for combo box items.
    /// </summary>
    public class ComboBoxItemModel : NotifyPropertyChanged
    {
        public ComboBoxItemModel(int value, string name)
        {
            Value = value;
            Name = name;
        }

        public string Name { get; }

        public int Value { get; }
    }
}

using System.ComponentModel;

namespace Integrator.Infrastructure
{
    /// <summary>
    /// A bindable value: views bind to Value, view models read it through the implicit conversion.
    /// </summary>
    public class Observable<T> : INotifyPropertyChanged
    {
        private T _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public Observable(T value)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public static implicit operator T(Observable<T> observable)
        {
            return observable.Value;
        }
    }
}

/*
 * Base for view models that raises PropertyChanged, either with the property name alone or with an
 * extended argument that also carries the values before and after the change.
 */
using System.ComponentModel;

namespace Windows_Receiver_Test.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscriber, the null-conditional call raises nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the change with the value before and after it.
        /// </summary>
        protected void OnPropertyChangedExt(string propertyName, object oldValue, object newValue)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedExtendedEventArgs(propertyName, oldValue, newValue));
        }
    }
}

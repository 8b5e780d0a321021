using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiriLia.NsUtility
{
    /// <summary>
    /// Base of the bindable models: raises PropertyChanged for the property named by the caller.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

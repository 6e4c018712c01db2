// Stand-in for GalaSoft.MvvmLight (MvvmLightLibs), which the NuGet registry here does not serve:
// only the ViewModelBase members that SI.MarsProxy calls.
using System.ComponentModel;

namespace GalaSoft.MvvmLight
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

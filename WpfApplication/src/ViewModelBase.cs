/*
 * Base for view models: RaisePropertyChanged notifies PropertyChanged subscribers and does nothing
 * when there are none.
 */
using System.ComponentModel;

namespace WpfApplication
{
    public class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
    {
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

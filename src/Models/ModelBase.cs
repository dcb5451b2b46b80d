/*
 * Raises PropertyChanged with whatever property name the caller passes; DeviceModel setters rely
 * on it.
 */
using System.ComponentModel;

namespace VelbeDor.Models
{
    public class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.PropertyChanged?.Invoke(this, e);
        }
    }
}

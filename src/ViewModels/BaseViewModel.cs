/*
 * Supplies property-change notification to view models. SetProperty stores a new value and raises
 * PropertyChanged only when the value differs, and returns whether it did so that callers can
 * notify dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ImapBackupTool.UI.ViewModels;

public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

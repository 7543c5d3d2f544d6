/*
 * Minimal INotifyPropertyChanged base. SetProperty compares values with the default equality
 * comparer, assigns and raises PropertyChanged only on a change, and returns whether it changed,
 * so callers can also raise properties that depend on the field.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calnolin.Client.ViewModels;

/// <summary>轻量 INotifyPropertyChanged 基类。</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Calnolin.Client.Services;

/// <summary>Async command that disables its trigger while running.</summary>
/// <remarks>
/// CommandParameter crosses the XAML boundary as <see cref="object"/>; anything not of type
/// <typeparamref name="T"/> arrives as the default value.
/// </remarks>
public class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T, Task> _execute;
    private readonly Predicate<T>? _canExecute;
    /// <summary>
    /// While set, CanExecute is false, so a second click can't start an overlapping run.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<T, Task> execute, Predicate<T>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>True while an execution is in flight.</summary>
    public bool IsRunning => _running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(Cast(parameter)) ?? true);

    /// <summary>
    /// Must be async void for ICommand. Delegates should catch their own errors, since anything
    /// thrown escapes to the caller's context.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public async Task ExecuteAsync(object? parameter)
    {
        // Checked again because ExecuteAsync can be called directly, bypassing the UI's CanExecute
        // check.
        if (!CanExecute(parameter))
        {
            return;
        }
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(Cast(parameter));
        }
        finally
        {
            // Reset in finally so a failing delegate doesn't leave the command disabled.
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Null or a value of the wrong type yields default(T).
    /// </summary>
    private static T Cast(object? parameter) => parameter is T value ? value : default!;
}

public sealed class AsyncRelayCommand : AsyncRelayCommand<object>
{
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : base(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }
}

namespace E2ETester.Desktop;

/// <summary>Synchronous twin of AsyncCommand: runs an action when its predicate allows it.</summary>
public sealed class ActionCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    /// <summary>
    /// Direct callers are held to the same predicate as bound controls.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) execute(); }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command whose action takes the bound CommandParameter, such as a grid row.</summary>
public sealed class ParameterCommand<T>(Action<T?> execute, Func<T?, bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute(parameter is T value ? value : default);

    public void Execute(object? parameter) { if (CanExecute(parameter)) execute(parameter is T value ? value : default); }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

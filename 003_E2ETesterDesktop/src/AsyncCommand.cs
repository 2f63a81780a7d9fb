/*
 * Wraps an async delegate as an ICommand that reports itself non-executable while the delegate
 * runs, and passes any exception to a callback instead of letting it escape. Execute and RunAsync
 * share one running flag, and Refresh raises CanExecuteChanged so listeners query CanExecute
 * again.
 */
namespace E2ETester.Desktop;

using System;
using System.Threading.Tasks;
using System.Windows.Input;

/// <summary>Async command that disables itself while the action runs and surfaces exceptions via a callback.</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> action;
    private readonly Action<Exception> onError;
    private readonly Func<bool>? enabled;
    private bool running;

    public AsyncCommand(Func<Task> action, Action<Exception> onError, Func<bool>? enabled = null) { this.action = action; this.onError = onError; this.enabled = enabled; }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !running && (enabled?.Invoke() ?? true);

    public async void Execute(object? parameter) => await RunAsync();

    public async Task RunAsync()
    {
        // A call made while an earlier run is still in progress, or while the enabled delegate
        // returns false, returns without running the action.
        if (!CanExecute(null)) { return; }
        running = true;
        Refresh();
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            onError(exception);
        }
        finally
        {
            running = false;
            Refresh();
        }
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

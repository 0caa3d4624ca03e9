using CommunityToolkit.Mvvm.ComponentModel;
using TalroLin.Agent.Services;
using TalroLin.Contracts;

namespace TalroLin.Agent.ViewModels;

public abstract partial class PageViewModel : ViewModelBase
{
    protected PageViewModel(AgentContext ctx)
    {
        Ctx = ctx;
    }

    public AgentContext Ctx { get; }

    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isError;

    // Called after the page is shown; the shell builds a fresh page per click.
    public virtual Task LoadAsync() => Task.CompletedTask;

    // Called when the shell navigates away, so anything subscribed to the
    // shared context can let go.
    public virtual void Deactivate() { }

    /// <summary>
    /// Sets IsError before Message so anything reacting to the message already sees the right error
    /// state.
    /// </summary>
    protected void SetMessage(string text, bool isError = false)
    {
        IsError = isError;
        Message = text;
    }

    protected static void ReplaceEvents(System.Collections.ObjectModel.ObservableCollection<EventDto> target,
        IReadOnlyList<EventDto> events)
    {
        // Skips the reset when nothing changed, so views bound to the shared list do not flicker
        // or lose their selection on each refresh.
        if (target.SequenceEqual(events)) return;
        // Clear then add raises a reset followed by one add per event, not a single replace.
        target.Clear();
        foreach (var ev in events) target.Add(ev);
    }
}

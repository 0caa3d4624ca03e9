using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TalroLin.Agent.ViewModels;

namespace TalroLin.Agent;

/// <summary>Shows each page view model through its view: XxxViewModel is drawn by Views.XxxView.</summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        var name = param!.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        return Type.GetType(name) is { } type
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Not found: " + name };
    }

    public bool Match(object? data) => data is PageViewModel;
}

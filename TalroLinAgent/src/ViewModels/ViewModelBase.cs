using CommunityToolkit.Mvvm.ComponentModel;

namespace TalroLin.Agent.ViewModels;

/// <summary>
/// Common root for view models; it adds nothing beyond ObservableObject's change notification.
/// </summary>
public abstract class ViewModelBase : ObservableObject { }

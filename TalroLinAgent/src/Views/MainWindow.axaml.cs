using System.Threading.Tasks;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TalroLin.Agent.ViewModels;

namespace TalroLin.Agent.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Wire the native folder picker into the view-model once its DataContext
        // arrives (the DataContext is set after construction).
        DataContextChanged += (_, _) =>
        {
            // A DataContext that is not a MainViewModel leaves the picker unwired.
            if (DataContext is MainViewModel vm)
                vm.Ctx.PickFolderAsync = PickFolderAsync;
        };
    }

    private async Task<string?> PickFolderAsync()
    {
        var results = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Choose the folder to watch", AllowMultiple = false });
        // Returns null when the user cancels (empty result) or the chosen folder has no local
        // file-system path, so callers must handle null as "no folder chosen".
        return results.FirstOrDefault()?.TryGetLocalPath();
    }
}

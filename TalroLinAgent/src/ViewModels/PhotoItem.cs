using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using TalroLin.Contracts;

namespace TalroLin.Agent.ViewModels;

/// <summary>One photo tile: its metadata plus a preview.</summary>
public partial class PhotoItem : ViewModelBase
{
    /// <summary>
    /// Dto never changes after construction and Status raises no notifications, so a new status
    /// needs a new PhotoItem.
    /// </summary>
    public PhotoItem(PhotoDto dto) => Dto = dto;

    public PhotoDto Dto { get; }
    public Guid Id => Dto.Id;
    public string Status => Dto.Status;
    public bool IsProcessing => Dto.Status == "Processing";

    /// <summary>The preview image of the tile.</summary>
    [ObservableProperty] private Bitmap? _image;

    /// <summary>Per-tile selection.</summary>
    [ObservableProperty] private bool _isSelected;
}

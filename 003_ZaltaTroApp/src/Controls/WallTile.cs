using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ZaltaTro.App.Controls;

// Observable backing model for one grid cell: image, channel label and status text.
public sealed class WallTile : INotifyPropertyChanged
{
    private BitmapSource? _imageSource;
    private string _channelLabel = string.Empty;
    private string _statusText = string.Empty;
    private bool _hasChannel;
    private bool _isFocused;

    public event PropertyChangedEventHandler? PropertyChanged;

    public BitmapSource? ImageSource
    {
        get => _imageSource;
        set
        {
            _imageSource = value;
            OnPropertyChanged();
            // Status visibility depends on the image, so binding targets must be told it changed
            // too.
            OnPropertyChanged(nameof(StatusVisibility));
        }
    }

    public string ChannelLabel
    {
        get => _channelLabel;
        set
        {
            _channelLabel = value;
            OnPropertyChanged();
        }
    }

    // Empty = no status block rendered.
    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged();
            // Re-evaluates visibility because an empty status text hides the block.
            OnPropertyChanged(nameof(StatusVisibility));
        }
    }

    public bool HasChannel
    {
        get => _hasChannel;
        set
        {
            _hasChannel = value;
            OnPropertyChanged();
            // The label shows only while a channel is assigned; binding targets read
            // LabelVisibility, not HasChannel.
            OnPropertyChanged(nameof(LabelVisibility));
        }
    }

    public bool IsFocused
    {
        get => _isFocused;
        set
        {
            _isFocused = value;
            OnPropertyChanged();
            // The border is derived from focus, so bindings on the thickness need their own change
            // notice.
            OnPropertyChanged(nameof(FocusBorderThickness));
        }
    }

    // Hidden whenever an image is on screen so the status block can't paint on top of
    // a live preview.
    public Visibility StatusVisibility
        => ImageSource is null && !string.IsNullOrEmpty(_statusText)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility LabelVisibility => _hasChannel ? Visibility.Visible : Visibility.Collapsed;

    // Focused tile gets a 2 px border.
    public Thickness FocusBorderThickness => _isFocused ? new Thickness(2) : new Thickness(0);

    /// <summary>
    /// CallerMemberName supplies the setter's property name; derived properties are raised by name
    /// explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

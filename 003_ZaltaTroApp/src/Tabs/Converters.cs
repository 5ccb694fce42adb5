/*
 * One-way WPF binding converters: one turns an absolute URL string into a bitmap for an image
 * source, the other maps a category string to a display glyph, and both throw from ConvertBack.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ZaltaTro.App.Tabs;

public sealed class UrlToBitmapImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        var url = value as string;
        // Null, blank or relative strings all give null, so the bound image shows nothing rather
        // than failing.
        if (url == null || string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnDemand defers creating the image until it is first needed.
            bi.CacheOption = BitmapCacheOption.OnDemand;
            bi.UriSource = uri;
            bi.EndInit();
            return bi;
        }
        catch (Exception ex) when (ex is NotSupportedException or UriFormatException)
        {
            // Only these two exception types are turned into a missing image; any other exception
            // still propagates.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class CategoryToIconConverter : IValueConverter
{
    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Matching is exact and case-sensitive, so "AP" or null falls through to the default
        // glyph.
        return (value as string) switch
        {
            "intro" => "🎬",
            "ap" => "📶",
            "vpn" => "🔒",
            "monitoring" => "📹",
            "advanced" => "⚙",
            _ => "🎥"
        };
    }
}

using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace Zensalin.CommandCenter.App.Converters;

/// <summary>
/// Turns an asset path into a bitmap for bindings. Non-string, blank or unloadable values give null
/// instead of throwing, so a missing icon just leaves the image empty.
/// </summary>
public class StringToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            // Akzeptiert "avares://..." oder relativ wie "/Assets/Icons/x.png"
            Uri uri;
            if (path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                uri = new Uri(path, UriKind.Absolute);
            else
            {
                var asmName = typeof(StringToBitmapConverter).Assembly.GetName().Name;
                uri = new Uri($"avares://{asmName}/{path.TrimStart('/')}", UriKind.Absolute);
            }

            using var stream = Avalonia.Platform.AssetLoader.Open(uri);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

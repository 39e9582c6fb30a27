/*
 * Turns a bound byte array into a BitmapImage by writing the bytes into an in-memory stream and
 * decoding from it. Each result is cached against the array instance, so later bindings to the
 * same array get the same image.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace LosslessExtract.Converters;

public class ByteArrayToImageConverter : IValueConverter
{
    /// <summary>
    /// The table is keyed by array identity, not by content, and an entry lasts only as long as its
    /// array does. Two arrays with equal bytes are decoded separately.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], BitmapImage> DecodedCache = [];

    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not byte[] bytes || bytes.Length <= 0)
        {
            return null;
        }

        if (DecodedCache.TryGetValue(bytes, out BitmapImage? cached))
        {
            return cached;
        }

        try
        {
            BitmapImage image = new();
            using InMemoryRandomAccessStream stream = new();
            using (DataWriter writer = new(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                // Blocks until the bytes are stored in the stream, because the rewind and decode
                // below need the complete data.
                _ = writer.StoreAsync().GetAwaiter().GetResult();
            }

            // The write leaves the position at the end, so the stream is rewound for SetSource to
            // read from the first byte.
            stream.Seek(0);
            image.SetSource(stream);
            DecodedCache.Add(bytes, image);
            return image;
        }
        catch
        {
            // A failed decode is not cached, so the next call for the same array tries again.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

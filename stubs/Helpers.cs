// Stand-in for the maker's Helpers library (Helpers, Helpers.Extensions, Helpers.Space3D): array,
// dispatcher, wait, image, file-name and temp-file helpers, timestamp strings and 3D value types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VisuPress.DataTransfer;

namespace Helpers
{
    public static class AppFileSystem
    {
        public static string AppPath => AppContext.BaseDirectory;
    }

    public static class ArrayHelper
    {
        public static T[] CreateAndInitArray<T>(int count, T value)
        {
            T[] array = new T[count];
            Array.Fill(array, value);
            return array;
        }

        public static T[] CreateAndInitArray<T>(uint count, T value) => CreateAndInitArray((int)count, value);

        // Also extension methods: bool[].IfAny(true).
        public static bool IfAll<T>(this T[] array, T value) => array.All(x => EqualityComparer<T>.Default.Equals(x, value));
        public static bool IfAny<T>(this T[] array, T value) => array.Any(x => EqualityComparer<T>.Default.Equals(x, value));
    }

    // Runs work on the WPF application's dispatcher; without an application, directly on the caller.
    public static class CurrentAppDispatcher
    {
        private static Dispatcher UiDispatcher => Application.Current?.Dispatcher;

        public static Task InvokeAsync(Action action, DispatcherPriority priority)
        {
            Dispatcher dispatcher = UiDispatcher;
            if (dispatcher == null)
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action, priority).Task;
        }

        public static Task InvokeAsync(Func<Task> action, DispatcherPriority priority)
        {
            Dispatcher dispatcher = UiDispatcher;
            return dispatcher == null ? action() : dispatcher.InvokeAsync(action, priority).Task.Unwrap();
        }

        public static Task<TResult> InvokeAsync<TResult>(Func<TResult> func, DispatcherPriority priority)
        {
            Dispatcher dispatcher = UiDispatcher;
            return dispatcher == null ? Task.FromResult(func()) : dispatcher.InvokeAsync(func, priority).Task;
        }
    }

    public static class EventHandling
    {
        // True when the handle was signalled within the timeout (-1 ms waits forever).
        public static bool WaitForEvent(WaitHandle waitHandle, TimeSpan timeout) => waitHandle.WaitOne(timeout);
    }

    public static class ImageUtil
    {
        private static readonly Dictionary<string, BitmapImage> Cache = new Dictionary<string, BitmapImage>();

        // Finds the named image in the .resources of the loaded assemblies (e.g. "master" in
        // FtdiCommunication.Properties.Resources); null when none holds it.
        public static ImageSource GetImageSourceFromResource(string resourceName)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(resourceName, out BitmapImage cached))
                    return cached;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                {
                    foreach (string name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".resources")))
                    {
                        BitmapImage image;
                        try
                        {
                            var manager = new ResourceManager(name.Substring(0, name.Length - ".resources".Length), assembly);
                            image = ToBitmapImage(manager.GetObject(resourceName, CultureInfo.InvariantCulture));
                        }
                        catch (Exception ex) when (!(ex is OutOfMemoryException))
                        {
                            continue;
                        }
                        if (image != null)
                            return Cache[resourceName] = image;
                    }
                }
                return null;
            }
        }

        private static BitmapImage ToBitmapImage(object resource)
        {
            var stream = new MemoryStream();
            switch (resource)
            {
                case BitmapImage image: return image;
                case byte[] bytes: stream.Write(bytes, 0, bytes.Length); break;
                case Stream source: source.CopyTo(stream); break;
                case System.Drawing.Image drawing: drawing.Save(stream, System.Drawing.Imaging.ImageFormat.Png); break;
                default: return null;
            }
            stream.Position = 0;
            var result = new BitmapImage();
            result.BeginInit();
            result.CacheOption = BitmapCacheOption.OnLoad;
            result.StreamSource = stream;
            result.EndInit();
            result.Freeze();
            return result;
        }

        // Draws the text centred on the image, moved by the offsets.
        public static BitmapSource AddCenteredTextToImage(BitmapSource image, string text, double offsetX, double offsetY, double fontSize, Color color)
        {
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawImage(image, new Rect(0, 0, image.Width, image.Height));
                var formatted = new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), fontSize, new SolidColorBrush(color), 1.0);
                context.DrawText(formatted, new Point((image.Width - formatted.Width) / 2 + offsetX, (image.Height - formatted.Height) / 2 + offsetY));
            }
            var bitmap = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight,
                image.DpiX > 0 ? image.DpiX : 96, image.DpiY > 0 ? image.DpiY : 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }

    public static class RegexUtil
    {
        // Characters not allowed in a file name (Windows rules), to be replaced.
        public static readonly Regex RgxFilterInvalidFileName = new Regex(@"[\x00-\x1F""<>|:*?\\/]");
    }

    // Maps a value from the range low..high linearly onto min..max, clamped to that range.
    public class Scaler
    {
        private readonly float low, high;

        public Scaler(float low, float high) { this.low = low; this.high = high; }

        public float ScaleValue(float value, float min, float max)
        {
            if (high <= low)
                return value >= high ? max : min;
            float scaled = min + (value - low) * (max - min) / (high - low);
            return Math.Clamp(scaled, Math.Min(min, max), Math.Max(min, max));
        }
    }

    public static class ColorExtensions
    {
        public static Color ToMediaColor(this System.Drawing.Color color) => Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    public static class FileUtilExtensions
    {
        public static FileUtilProvider DorroRixFileUtilProvider(this string[] tempFiles) => new FileUtilProvider(tempFiles);
    }

    public class FreeSpaceResult
    {
        public bool Success { get; set; }
        public string OutFile { get; set; }
    }

    // Assembles a downloaded file part by part in a temp file. Each record buffer gets its own temp
    // file (kept for the buffer's lifetime), which WriteTempFile finally copies into that buffer.
    public class FileUtilProvider
    {
        private static readonly ConditionalWeakTable<byte[], string> TempFileOfBuffer = new ConditionalWeakTable<byte[], string>();
        private readonly string[] _tempFiles;

        public FileUtilProvider(string[] tempFiles) => _tempFiles = tempFiles;

        public FreeSpaceResult IsEnoughFreeSpaceAvailable(byte[] expectedData)
        {
            string file = TempFileOfBuffer.GetValue(expectedData, _ => Path.GetTempFileName());
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(file))).AvailableFreeSpace;
            return new FreeSpaceResult { Success = free >= expectedData.Length, OutFile = file };
        }

        public bool WriteFilePart(string file, int clientIdx, uint offset, byte[] data)
        {
            if (file == null || _tempFiles == null || clientIdx < 0 || clientIdx >= _tempFiles.Length)
                return false;
            try
            {
                using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    stream.Write(data, 0, data.Length);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        // Copies the assembled temp file into the record buffer; the target directory is where
        // the host keeps its files and is not written here.
        public bool WriteTempFile(string file, int clientIdx, byte[] data, string targetDirectory)
        {
            if (file == null || data == null || !File.Exists(file))
                return false;
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int read, total = 0;
                    while (total < data.Length && (read = stream.Read(data, total, data.Length - total)) > 0)
                        total += read;
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}

namespace Helpers.Extensions
{
    public static class DateTimeExtensions
    {
        // No '_' inside: record file names use '_' as their field delimiter.
        public static string AsExactTimestampString(this DateTime timestamp, bool bShort) =>
            timestamp.ToString(bShort ? "yyyyMMdd-HHmmss" : "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);

        public static string AsExactUtcTimestampString(this DateTime timestamp, bool bShort) =>
            timestamp.ToUniversalTime().AsExactTimestampString(bShort) + "Z";
    }
}

namespace Helpers.Space3D
{
    internal static class Space3DBytes
    {
        public static byte[] Join<T>(Endianess endianess, params T[] values) =>
            values.SelectMany(v => TransferData.ConvertToBytesFrom(v, endianess)).ToArray();
    }

    public class Point3D<T>
    {
        public Point3D() { }
        public Point3D(T x, T y, T z) { X = x; Y = y; Z = z; }
        public T X { get; set; }
        public T Y { get; set; }
        public T Z { get; set; }
        public byte[] GetAsByteArray(Endianess endianess) => Space3DBytes.Join(endianess, X, Y, Z);
    }

    public class Euler<T>
    {
        public Euler() { }
        public Euler(T pitch, T roll, T yaw) { Pitch = pitch; Roll = roll; Yaw = yaw; }
        public T Pitch { get; set; }
        public T Roll { get; set; }
        public T Yaw { get; set; }
        public byte[] GetAsByteArray(Endianess endianess) => Space3DBytes.Join(endianess, Pitch, Roll, Yaw);
    }

    public class Quaternion<T>
    {
        public Quaternion() { }
        public Quaternion(T w, T x, T y, T z) { W = w; X = x; Y = y; Z = z; }
        public T W { get; set; }
        public T X { get; set; }
        public T Y { get; set; }
        public T Z { get; set; }
        public byte[] GetAsByteArray(Endianess endianess) => Space3DBytes.Join(endianess, W, X, Y, Z);
    }
}

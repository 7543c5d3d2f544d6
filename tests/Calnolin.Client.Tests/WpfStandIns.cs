// The WPF types that the linked sources name (Color, the image types, DispatcherTimer), as empty
// stand-ins that let them compile off Windows: images are never decoded and the timer never ticks.
namespace System.Windows.Media { public struct Color { } public class ImageSource { } }

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnLoad }

    public class BitmapImage : ImageSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public int DecodePixelWidth { get; set; }
        public IO.Stream? StreamSource { get; set; }
        public int PixelWidth => 0;
        public int PixelHeight => 0;
        public void BeginInit() { }
        public void EndInit() { }
        public void Freeze() { }
    }
}

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler? Tick;
        public void Start() => IsEnabled = true;
        public void Stop() => IsEnabled = false;
    }
}

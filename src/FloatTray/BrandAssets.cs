/*
 * Loads the icon embedded as a manifest resource into a frozen WPF bitmap, and returns null when
 * the resource is absent.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace SelraRix.FloatTray
{
    static class BrandAssets
    {
        const string ResourceName = "SelraRix.FloatTray.BrandIcon";

        public static Stream OpenIconStream()
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        }

        public static BitmapSource LoadWpfIcon()
        {
            using (var stream = OpenIconStream())
            {
                if (stream == null) return null;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the using block disposes the stream. Freeze lets other threads use it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}

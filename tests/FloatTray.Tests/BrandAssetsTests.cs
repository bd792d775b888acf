/*
 * Checks that the brand icon embedded in the assembly opens as a stream and decodes into an image
 * with a nonzero width and height.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace SelraRix.FloatTray.Tests
{
    public sealed class BrandAssetsTests
    {
        [Fact]
        public void EmbeddedBrandIconDecodesAsAnImage()
        {
            using (Stream stream = BrandAssets.OpenIconStream())
            {
                Assert.NotNull(stream);
                using (Image image = Image.FromStream(stream))
                    Assert.True(image.Width > 0 && image.Height > 0);
            }
        }
    }
}

/*
 * Checks that BRIDATOImage.CreerMiniature crops a picture to its drawn area and scales it to 150
 * pixels high, returns GIF input at its original size, and keeps the whole picture when nothing is
 * drawn. Each test builds its input with Image and passes the encoded bytes to CreerMiniature.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOImageTests
    {
        /// <summary>
        /// Encodes a 300×200 white bitmap with a 100×50 rectangle at (50,50) in the requested
        /// format. The brush defaults to black so the rectangle differs from the background;
        /// passing Brushes.White gives a blank picture.
        /// </summary>
        private static byte[] Image(ImageFormat format, Brush dessin = null)
        {
            using (var bitmap = new Bitmap(300, 200))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var flux = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(dessin ?? Brushes.Black, 50, 50, 100, 50);
                bitmap.Save(flux, format);
                return flux.ToArray();
            }
        }

        [Fact]
        public void CreerMiniature_RecadreSurLeDessinPuisRameneA150PixelsDeHaut_GifInchange()
        {
            using (var miniature = BRIDATOImage.CreerMiniature(Image(ImageFormat.Png)))
            {
                Assert.Equal(150, miniature.Height);
                // The 100×50 rectangle scaled by 150/50 = 3 gives a width of 300; the range allows
                // for a slightly different crop.
                Assert.InRange(miniature.Width, 295, 310);
            }

            using (var gif = BRIDATOImage.CreerMiniature(Image(ImageFormat.Gif)))
            {
                Assert.Equal(new Size(300, 200), gif.Size);
            }
        }

        [Fact]
        public void CreerMiniature_GardeLaDerniereColonneEtLaDerniereLigneDuDessin()
        {
            // An exact 100×50 crop times 3 gives exactly 300, whereas losing the last column and
            // row (99×49) would give about 303.
            using (var miniature = BRIDATOImage.CreerMiniature(Image(ImageFormat.Png)))
                Assert.Equal(300, miniature.Width);
        }

        [Fact]
        public void CreerMiniature_ImageToutEnBlanc_GardeLImageEntiere()
        {
            // With nothing to crop to, the full 300×200 is scaled to 150 high: 300 × 150 / 200 =
            // 225.
            using (var miniature = BRIDATOImage.CreerMiniature(Image(ImageFormat.Png, Brushes.White)))
                Assert.Equal(new Size(225, 150), miniature.Size);
        }
    }
}

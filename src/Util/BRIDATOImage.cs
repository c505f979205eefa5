/*
 * Produces a thumbnail 150 pixels high from encoded image bytes. CreerMiniature returns a GIF
 * exactly as decoded. For other formats it calls Recadrer to trim the near-white or nearly
 * transparent margin before scaling; Recadrer decodes the bytes on its own, so the image is
 * decoded twice on that path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Image = System.Drawing.Image;

namespace BRIDATO.Util
{
    public static class BRIDATOImage
    {
        /// <summary>
        /// Returns a new bitmap holding the smallest rectangle that contains every content pixel,
        /// or an uncropped copy when the layout is not handled or no content exists. A pixel is
        /// content when any of its first three bytes is at most 245, and in the 4-byte layout only
        /// if its fourth byte is also at least 10.
        /// </summary>
        private static Bitmap Recadrer(byte[] bytesImage)
        {
            using MemoryStream ms = new MemoryStream(bytesImage);
            using Bitmap bitmapInitial = new Bitmap(ms);
            // The bounds start at opposite extremes so the first content pixel sets all four; if
            // none is found, rightMost stays below leftMost.
            int leftMost = bitmapInitial.Width;
            int topMost = bitmapInitial.Height;
            int bottomMost = 0;
            int rightMost = 0;

            var rect = new Rectangle(0, 0, bitmapInitial.Width, bitmapInitial.Height);
            BitmapData bitmapData = bitmapInitial.LockBits(rect, ImageLockMode.ReadWrite, bitmapInitial.PixelFormat);
            IntPtr ptr = bitmapData.Scan0;
            // Stride includes any row padding, so the length tests below match only unpadded rows.
            // A 100-pixel 24-bit row is 300 bytes and passes, while a 101-pixel row padded from
            // 303 to 304 bytes fails both tests and yields an uncropped copy.
            int bytes = Math.Abs(bitmapData.Stride) * bitmapInitial.Height;
            byte[] pixels = new byte[bytes];
            Marshal.Copy(ptr, pixels, 0, bytes);

            if (bitmapInitial.Height * bitmapInitial.Width * 3 == pixels.Length)
            {
                for (var idY = 0; idY < bitmapInitial.Height; idY++)
                {
                    for (var idX = 0; idX < bitmapInitial.Width; idX++)
                    {
                        var index = (idY * bitmapInitial.Width * 3) + (idX * 3);
                        if (pixels[index] <= 245 || pixels[index + 1] <= 245 || pixels[index + 2] <= 245)
                        {
                            if (idX < leftMost)
                            {
                                leftMost = idX;
                            }
                            if (idY < topMost)
                            {
                                topMost = idY;
                            }
                            if (idX > rightMost)
                            {
                                rightMost = idX;
                            }
                            if (idY > bottomMost)
                            {
                                bottomMost = idY;
                            }
                        }
                    }
                }
            }
            else if (bitmapInitial.Height * bitmapInitial.Width * 4 == pixels.Length)
            {
                for (var idY = 0; idY < bitmapInitial.Height; idY++)
                {
                    for (var idX = 0; idX < bitmapInitial.Width; idX++)
                    {
                        var index = (idY * bitmapInitial.Width * 4) + (idX * 4);
                        if (pixels[index] <= 245 || pixels[index + 1] <= 245 || pixels[index + 2] <= 245)
                        {
                            // Nearly transparent pixels count as margin whatever their colour.
                            if (pixels[index + 3] >= 10)
                            {
                                if (idX < leftMost)
                                {
                                    leftMost = idX;
                                }
                                if (idY < topMost)
                                {
                                    topMost = idY;
                                }
                                if (idX > rightMost)
                                {
                                    rightMost = idX;
                                }
                                if (idY > bottomMost)
                                {
                                    bottomMost = idY;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                //Impossible de calculer une bitmap vide comme longueur de pixels retournée
                bitmapInitial.UnlockBits(bitmapData);
                return new Bitmap(bitmapInitial);
            }
            bitmapInitial.UnlockBits(bitmapData);
            if (rightMost < leftMost)
            {
                //Aucun pixel hors du blanc : rien à recadrer
                return new Bitmap(bitmapInitial);
            }
            // Bounds are inclusive: content in columns 10 to 19 and rows 5 to 7 gives a 10 by 3
            // result.
            var bitmapWidth = rightMost - leftMost + 1;
            var bitmapHeight = bottomMost - topMost + 1;

            var bitmapFinal = new Bitmap(bitmapWidth, bitmapHeight);
            var rectanglePourFinalBitmap = new Rectangle(leftMost, topMost, bitmapWidth, bitmapHeight);
            using (var graphics = Graphics.FromImage(bitmapFinal))
            {
                // Copies the source rectangle at its original pixel size to the top-left of the
                // new bitmap.
                graphics.DrawImage(bitmapInitial, 0, 0, rectanglePourFinalBitmap, GraphicsUnit.Pixel);
            }
            return bitmapFinal;
        }

        public static Image CreerMiniature(byte[] bytesImage)
        {
            //Flux non libéré : GDI+ relit une image GIF (et les images de son animation) dans son flux tant qu'elle vit
            var bitmapInitial = new Bitmap(new MemoryStream(bytesImage));
            if (bitmapInitial.RawFormat.Equals(ImageFormat.Gif))
            {
                return bitmapInitial;//Si image animée pas de redimentionnement ou de recadrage de l'image (sinon animation arretée)
            }
            // Disposed on exit, after GetThumbnailImage has produced its own separate image.
            using (Bitmap bitmapFinal = Recadrer(bytesImage))
            {
                //Ratio par rapport à 150px de hauteur
                Image.GetThumbnailImageAbort callBack = new Image.GetThumbnailImageAbort(() => false);
                float hauteurImage = bitmapFinal.Height;
                // The width keeps the cropped aspect ratio: a 300 by 600 crop gives 150 / 600 *
                // 300 = 75, so a 75 by 150 thumbnail; the cast truncates any fraction.
                float ratio = (150F / hauteurImage) * bitmapFinal.Width;
                return bitmapFinal.GetThumbnailImage((int)ratio, 150, callBack, IntPtr.Zero);
            }
        }
    }
}

// Stand-in part shared by the two camera stand-ins (stubs/Nikon, stubs/EDSDK): it draws the picture that
// the simulated camera's sensor "sees", encoded on the spot as JPEG (live view, photos) or TIFF (the RAW file).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CameraStubs
{
    internal static class SimulatedFrame
    {
        /// <summary>
        /// A scene that moves with the frame number: a ball crossing a coloured background.
        /// </summary>
        public static byte[] Render(int frameNumber, int width, int height, ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(40, (frameNumber * 7) % 200, 120));
                var size = height / 3;
                var x = (frameNumber * 16) % (width - size);
                graphics.FillEllipse(Brushes.Orange, x, (height - size) / 2, size, size);
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }
    }
}

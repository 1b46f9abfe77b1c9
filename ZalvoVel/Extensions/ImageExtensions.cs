using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ZalvoVel.Extensions
{
    public static class ImageExtensions
    {
        /// <summary>
        /// The image encoded in the given file format (Windows GDI+).
        /// </summary>
        public static byte[] ToArray(this Image image, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, format);
                return stream.ToArray();
            }
        }
    }
}

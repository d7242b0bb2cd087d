using System;
using System.IO;
using ImageMagick;

namespace ObviLix
{
    public static class ObviLixClass
    {
        /// <summary>
        /// Converts a HEIC image to JPG using Magick.NET
        /// </summary>
        /// <param name="input">Input HEIC stream</param>
        /// <param name="output">Output JPG stream</param>
        /// <returns>True if conversion was successful</returns>
        public static bool ConvertToJPG(Stream input, Stream output)
        {
            bool result = true;
            try
            {
                // Only the decoded image is disposed here; the caller keeps ownership of both
                // streams and must close them.
                using (var image = new MagickImage(input))
                {
                    image.Format = MagickFormat.Heic;
                    // The format passed to Write decides the output encoding.
                    image.Write(output, MagickFormat.Jpg);
                }
            }
            catch (Exception)
            {
                // Any failure, including a null or unreadable stream, is reported as false rather
                // than thrown.
                result = false;
            }

            return result;
        }
    }
}

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Mirotix.Platform
{
    public class ScreenCapture
    {
        /// <summary>
        /// Saves a screen shot of the primary screen to a file
        /// </summary>
        /// <param name="fileName">Location where the screenshot will be stored</param>
        /// <param name="imageFormat">One of the ImageFormat objects</param>
        public static void Capture(string fileName, ImageFormat imageFormat)
        {
            using (Bitmap bitmap = CaptureScreen())
            {
                ScreenCapture.SaveImageAs(bitmap, fileName, imageFormat);
            }
        }

        /// <summary>
        /// Creates an Image object containing a screen shot of the entire desktop
        /// </summary>
        /// <returns></returns>
        public static Bitmap CaptureScreen()
        {
            // Bounds of the screen containing the origin, normally the primary screen; other
            // monitors are not captured.
            Size bounds = System.Windows.Forms.Screen.GetBounds(Point.Empty).Size;
            return CaptureImage(Point.Empty, bounds);
        }

        /// <summary>
        /// Creates an Image object containing a screen shot of the given screen area
        /// </summary>
        /// <param name="upperLeftSource"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static Bitmap CaptureImage(Point upperLeftSource, Size size)
        {
            // Create a new bitmap.
            Bitmap bmpScreenShot = new Bitmap(size.Width, size.Height);

            // Create a graphics object from the bitmap.
            using (Graphics gfxScreenShot = Graphics.FromImage(bmpScreenShot))
            {


                // Take the screenshot from the upper left corner to the right bottom corner.
                gfxScreenShot.CopyFromScreen(upperLeftSource, Point.Empty, size);
            }

            // The caller owns the returned bitmap and must dispose it.
            return bmpScreenShot;
        }


        /// <summary>
        /// Helper method for saving an Image object as a file
        /// </summary>
        /// <param name="image"></param>
        /// <param name="fileName"></param>
        /// <param name="imageFormat"></param>
        public static void SaveImageAs(Bitmap image, string fileName, ImageFormat imageFormat)
        {
            // Encoding to memory first means a failing encoder throws before the target file is
            // created or truncated.
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, imageFormat);
                //Use the file object to overwrite any existing file
                using (FileStream file = new FileStream(fileName, FileMode.Create, System.IO.FileAccess.Write))
                {
                    // FileMode.Create truncates an existing file, so the image always replaces
                    // previous content.
                    byte[] bytes = ms.ToArray();
                    file.Write(bytes, 0, bytes.Length);
                    ms.Close();
                }
            }
        }
    }
}

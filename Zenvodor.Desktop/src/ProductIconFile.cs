/*
 * Returns the frame with the most pixels from a multi-frame decoded bitmap; other images come back
 * unchanged.
 */
using System.Windows.Media.Imaging;
namespace Zenvodor.Desktop;
public static class ProductIconFile
{
 public static BitmapSource BestFrame(BitmapSource image)
 {
  if(image is not BitmapFrame frame || frame.Decoder.Frames.Count<2) return image;
  return frame.Decoder.Frames.OrderByDescending(f=>(long)f.PixelWidth*f.PixelHeight).First();
 }
}

/*
 * Renders a WPF Canvas into a 96 DPI bitmap at its current laid-out size and writes it to a file
 * through a bitmap encoder, which is PNG when none is given.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace Example01_DoubleAnimationUKF
{
    /// <summary>
    /// Canvasオブジェクトに、画像保存の拡張メソッドを追加
    /// </summary>
    public static class CanvasExtension
    {
        public static void SaveImage(this Canvas canvas, string path, BitmapEncoder encoder = null)
        {
            Size canvasSize = new Size(canvas.ActualWidth, canvas.ActualHeight);

            // これがないと保存した時の幅、高さが0になる
            canvas.Measure(canvasSize);
            canvas.Arrange(new Rect(canvasSize));
            // Pixel size is the canvas size cut to an integer, and at 96 DPI one unit is one
            // pixel, so a canvas 640.7 wide gives 640 pixels.
            RenderTargetBitmap bmp =
                new RenderTargetBitmap(
                    (int)canvasSize.Width,
                    (int)canvasSize.Height,
                    96d,
                    96d,
                    PixelFormats.Pbgra32
                );

            bmp.Render(canvas);

            // 指定パスに保存
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                // Frames are added to the encoder passed in, so an encoder used again still holds
                // the frames from earlier calls.
                encoder = encoder ?? new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(fs);
            }
        }
    }
}

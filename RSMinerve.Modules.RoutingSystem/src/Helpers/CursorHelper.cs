using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RSMinerve.Modules.RoutingSystem.Helpers
{
    /// <summary>
    /// Makes a mouse cursor that looks like a UI element.
    /// </summary>
    public static class CursorHelper
    {
        /// <summary>
        /// Renders the element at its own size (at most 256 pixels) into a .cur image with the hot spot at
        /// (hotX, hotY).
        /// </summary>
        public static Cursor CreateCursor(UIElement element, int hotX, int hotY)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));
            int width = Math.Min(256, Math.Max(1, (int)Math.Ceiling(element.DesiredSize.Width)));
            int height = Math.Min(256, Math.Max(1, (int)Math.Ceiling(element.DesiredSize.Height)));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);

            var png = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(png);

            // .cur layout: ICONDIR (reserved, type 2 = cursor, one image), one ICONDIRENTRY, the PNG image.
            var cursor = new MemoryStream();
            var writer = new BinaryWriter(cursor);
            writer.Write((short)0);
            writer.Write((short)2);
            writer.Write((short)1);
            writer.Write((byte)(width % 256));
            writer.Write((byte)(height % 256));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)hotX);
            writer.Write((short)hotY);
            writer.Write((int)png.Length);
            writer.Write(22);
            writer.Write(png.ToArray());
            writer.Flush();
            cursor.Position = 0;
            return new Cursor(cursor);
        }
    }
}

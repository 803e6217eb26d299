// Stand-in for the host program's drawing library: a plain wrapper over System.Drawing.
using System.Drawing;

namespace SMath.Drawing
{
    public interface IGraphics
    {
        void DrawRectangle(ColorPen pen, float x, float y, float width, float height);
        void FillRectangle(ColorBrush brush, float x, float y, float width, float height);
        void DrawImage(Image image, Rectangle rect);
        T Unwrap<T>();
    }

    public class ColorPen
    {
        public ColorPen(Color color) { Color = color; }
        public Color Color { get; private set; }
    }

    public class ColorBrush
    {
        public ColorBrush(Color color) { Color = color; }
        public Color Color { get; private set; }
    }

    /// <summary>The host's graphics over a System.Drawing.Graphics.</summary>
    public class GdiGraphics : IGraphics
    {
        private readonly Graphics _graphics;

        public GdiGraphics(Graphics graphics) { _graphics = graphics; }

        public void DrawRectangle(ColorPen pen, float x, float y, float width, float height)
        {
            using (var p = new Pen(pen.Color))
                _graphics.DrawRectangle(p, x, y, width, height);
        }

        public void FillRectangle(ColorBrush brush, float x, float y, float width, float height)
        {
            using (var b = new SolidBrush(brush.Color))
                _graphics.FillRectangle(b, x, y, width, height);
        }

        public void DrawImage(Image image, Rectangle rect) { _graphics.DrawImage(image, rect); }

        public T Unwrap<T>() { return (T)(object)_graphics; }
    }
}

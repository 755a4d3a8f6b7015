/*
 * Draws a copy of a dragged element on an adorner layer, centred on the point given to
 * SetPosition. Hit testing is off, so the elements under the pointer still receive it during a
 * drag.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalmeVex
{
    public class DragAdorner : Adorner
    {
        private readonly Brush _brush;
        private readonly Size _size;
        private Point _position;

        public DragAdorner(UIElement adornedElement, UIElement dragged, double opacity)
            : base(adornedElement)
        {
            _brush = new VisualBrush(dragged) { Opacity = opacity, Stretch = Stretch.None };
            _size = dragged.RenderSize;
            IsHitTestVisible = false;
        }

        public void SetPosition(double x, double y)
        {
            // Half the size is subtracted so the pointer sits at the centre: a 200×40 element at
            // pointer (300, 100) is drawn from (200, 80).
            _position = new Point(x - _size.Width / 2, y - _size.Height / 2);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(_brush, null, new Rect(_position, _size));
        }
    }
}

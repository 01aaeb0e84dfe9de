/*
 * Draws a rectangle filled with the given brush, sized to the dragged element, in the adorner
 * layer above it. Setting OffsetLeft or OffsetTop stores the offset and asks the layer to update.
 * The layer then calls GetDesiredTransform, which adds a translation by the stored offsets after
 * the adorner's normal placement, so the copy follows the pointer. Measure and arrange pass
 * straight to the one child rectangle.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ProtocolView
{
    /// <summary>
    /// The half-transparent copy of a dragged procedure step row, drawn in the adorner layer and
    /// moved with the pointer through OffsetLeft and OffsetTop.
    /// </summary>
    public class DragAdorner : Adorner
    {
        private readonly Rectangle m_child;
        private double m_offsetLeft;
        private double m_offsetTop;

        public DragAdorner(UIElement adornedElement, Size size, Brush brush)
            : base(adornedElement)
        {
            m_child = new Rectangle();
            m_child.Fill = brush;
            m_child.Width = size.Width;
            m_child.Height = size.Height;
            // Neither the rectangle nor the adorner takes hit tests, so pointer input and drop
            // targets go to the elements underneath the copy.
            m_child.IsHitTestVisible = false;
            IsHitTestVisible = false;
            AddVisualChild(m_child);
        }

        public double OffsetLeft
        {
            get { return m_offsetLeft; }
            set
            {
                m_offsetLeft = value;
                // Each setter calls UpdateLocation, so changing both offsets triggers two layer
                // updates.
                UpdateLocation();
            }
        }

        public double OffsetTop
        {
            get { return m_offsetTop; }
            set
            {
                m_offsetTop = value;
                UpdateLocation();
            }
        }

        private void UpdateLocation()
        {
            // Parent is only an AdornerLayer once the adorner has been added to one; before that,
            // offsets are stored but nothing is redrawn.
            AdornerLayer layer = Parent as AdornerLayer;
            if (layer != null)
            {
                layer.Update(AdornedElement);
            }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // The translation comes after the base transform, so the offsets are measured from the
            // adorned element's own position.
            result.Children.Add(new TranslateTransform(m_offsetLeft, m_offsetTop));
            return result;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            m_child.Measure(constraint);
            return m_child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            m_child.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// The index is not checked, because VisualChildrenCount reports one child.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return m_child;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }
    }
}

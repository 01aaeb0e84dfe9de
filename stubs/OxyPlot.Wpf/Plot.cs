// Replaces OxyPlot.Wpf.Plot of the OxyPlot.Wpf assembly (not served by NuGet here): a WPF control that shows
// the OxyPlot.Core PlotModel set in Model. Layout and drawing are OxyPlot.Core's own (IPlotModel.Update/Render);
// this control only hands them a WPF drawing surface and redraws on InvalidatePlot. No mouse/tracker interaction.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public class Plot : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(PlotModel), typeof(Plot),
            new FrameworkPropertyMetadata(null, (d, e) => ((Plot)d).OnModelChanged((PlotModel)e.OldValue, (PlotModel)e.NewValue)));

        private PlotController m_controller;

        public Plot()
        {
            ClipToBounds = true;
            Background = Brushes.White;
        }

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel
        {
            get { return Model; }
        }

        Model IView.ActualModel
        {
            get { return Model; }
        }

        /// <summary>
        /// Nothing in this control passes mouse, touch or key input to the controller, so panning,
        /// zooming and the tracker never react; OxyPlot.Wpf's own control forwards these events to
        /// its controller.
        /// </summary>
        public IController ActualController
        {
            get { return m_controller ?? (m_controller = new PlotController()); }
        }

        public OxyRect ClientArea
        {
            get { return new OxyRect(0, 0, ActualWidth, ActualHeight); }
        }

        private void OnModelChanged(PlotModel oldModel, PlotModel newModel)
        {
            if (oldModel != null)
            {
                ((IPlotModel)oldModel).AttachPlotView(null);
            }
            if (newModel != null)
            {
                ((IPlotModel)newModel).AttachPlotView(this);
            }
            InvalidatePlot(true);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => InvalidatePlot(updateData)));
                return;
            }
            var model = Model;
            if (model != null)
            {
                lock (model.SyncRoot)
                {
                    ((IPlotModel)model).Update(updateData);
                }
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var model = Model;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }
            lock (model.SyncRoot)
            {
                var rc = new DrawingContextRenderContext(drawingContext);
                ((IPlotModel)model).Render(rc, new OxyRect(0, 0, ActualWidth, ActualHeight));
                while (rc.ClipCount > 0)
                {
                    rc.PopClip();
                }
            }
        }

        /// <summary>
        /// Empty here, as are the zoom rectangle and cursor methods below, whereas OxyPlot.Wpf's
        /// control draws the tracker and the zoom rectangle and changes the cursor.
        /// </summary>
        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }
    }
}

/*
 * Animates eight valve displays, each tied to one PlateData in an ObservableCollection taken from
 * the DataContext. A timer fires every 200 ms on a worker thread, and each tick is passed to the
 * dispatcher. There, under a static lock, every valve's arrow image, opacity and animation frame
 * is refreshed, and a shared frame counter advances. A plate's valve direction picks the X or Y
 * pressure, and that pressure's sign picks which image sequence plays. Closing an experiment or
 * the application clears the images, detaches handlers and stops the timer, and a tick that finds
 * the collection missing or empty does much the same.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ProtocolControlsViewModel;
using System.Windows.Threading;
using System.Timers;
using System.Collections.ObjectModel;

namespace ProtocolUIControls
{
    /// <summary>
    /// Interaction logic for UnitViewControl.xaml
    /// </summary>
    public partial class UnitViewControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Read with ElementAt for indexes 0 to 7. With fewer than eight items, the call throws
        /// inside UpdateView's try block, so the message goes to the console and the later valves
        /// keep their old images.
        /// </summary>
        private ObservableCollection<ProtocolControlsViewModel.PlateData> m_unitViewCollection;
        /// <summary>
        /// Static, so ticks from every instance of this control share one lock.
        /// </summary>
        private static object m_lock = new Object();
        /// <summary>
        /// Frame counter, raised once per tick after all eight valves are drawn, so every open
        /// valve shows the same frame position.
        /// </summary>
        private ulong m_animationIndex;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why UpdateView goes
        /// through the Dispatcher before touching any image.
        /// </summary>
        private Timer m_timer = new Timer();

        #region Implement Dependency Properties

        /// <summary>
        /// Its changed callback is empty, so a new value only shows at the next tick, when
        /// UpdateValve reads it for X-directed plates.
        /// </summary>
        public double PressureXValue
        {
            get { return (double)GetValue(PressureXValueProperty); }
            set { SetValue(PressureXValueProperty, value); }
        }

        public static readonly DependencyProperty PressureXValueProperty =
            DependencyProperty.Register("PressureXValue", typeof(double), typeof(UnitViewControl),
                new PropertyMetadata(0.0, new PropertyChangedCallback((d, e) =>
                {                    
                }))
                );

        public double PressureYValue
        {
            get { return (double)GetValue(PressureYValueProperty); }
            set { SetValue(PressureYValueProperty, value); }
        }

        public static readonly DependencyProperty PressureYValueProperty =
            DependencyProperty.Register("PressureYValue", typeof(double), typeof(UnitViewControl),
                new PropertyMetadata(0.0, new PropertyChangedCallback((d, e) =>
                {
                }))
                );

        #endregion
        public UnitViewControl()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(UnitViewControl_Loaded);
            // 200 ms between ticks gives five animation frames per second.
            m_timer.Interval = 200;
            m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(UnitViewControl_DataContextChanged);
            // Close removes these handlers. Passing a new delegate to -= still works, because
            // delegates compare equal by target and method.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += new ClientApplication.ClosingExperiment(UnitViewControl_OnClosingExperiment);
            ClientApplication.ClientApplication.Instance().OnClosingApplication += new ClientApplication.ClosingApplication(UnitViewControl_OnClosingApplication);

        }

        private void UnitViewControl_OnClosingApplication()
        {
            Close();
        }

        private void Close()
        {
            imgV1.Source = null;
            imgV2.Source = null;
            imgV3.Source = null;
            imgV4.Source = null;
            imgV5.Source = null;
            imgV6.Source = null;
            imgV7.Source = null;
            imgV8.Source = null;

            imgVal1.Source = null;
            imgVal2.Source = null;
            imgVal3.Source = null;
            imgVal4.Source = null;
            imgVal5.Source = null;
            imgVal6.Source = null;
            imgVal7.Source = null;
            imgVal8.Source = null;

            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= new ClientApplication.ClosingExperiment(UnitViewControl_OnClosingExperiment);
            ClientApplication.ClientApplication.Instance().OnClosingApplication -= new ClientApplication.ClosingApplication(UnitViewControl_OnClosingApplication);
            // The collection is the DataContext object itself, so clearing it empties it for every
            // other holder of that reference too.
            if (m_unitViewCollection != null && m_unitViewCollection.Count > 0)
            {
                m_unitViewCollection.Clear();
            }
            m_timer.Elapsed -= new ElapsedEventHandler(m_timer_Elapsed);
            m_timer.Stop();
            this.Loaded -= new RoutedEventHandler(UnitViewControl_Loaded);
        }

        private void UnitViewControl_OnClosingExperiment()
        {
            Close();
        }
        void UnitViewControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                imgV1.Source = null;
                imgV2.Source = null;
                imgV3.Source = null;
                imgV4.Source = null;
                imgV5.Source = null;
                imgV6.Source = null;
                imgV7.Source = null;
                imgV8.Source = null;
                // The cast yields null for any other DataContext type, which keeps the timer from
                // starting below.
                m_unitViewCollection = this.DataContext as ObservableCollection<ProtocolControlsViewModel.PlateData>;
                if (m_timer.Enabled == false && m_unitViewCollection != null && m_unitViewCollection.Count > 0)
                {
                    // Removing the handler before adding it keeps exactly one subscription, even
                    // after Close or UpdateView detached it or it is still attached.
                    m_timer.Elapsed -= new ElapsedEventHandler(m_timer_Elapsed);
                    m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);

                    m_timer.Start();
                }
            }
            catch (Exception ex)
            {
            }
        }

        void UnitViewControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starts the timer whatever the collection holds. If the collection is null or
                // empty, the first tick stops it again.
                m_timer.Start();
            }
            catch (Exception ex)
            {
            }
        }

        void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            UpdateView();

        }

        private void UpdateView()
        {
            // BeginInvoke queues the work and returns at once, so the timer thread never waits on
            // the UI.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    lock (m_lock)
                    {
                        // The timer stops itself here, and Loaded is detached too, so reloading
                        // will not restart it. Only a later DataContextChanged with a non-empty
                        // collection starts it again.
                        if (m_unitViewCollection == null || m_unitViewCollection.Count == 0)
                        {
                            this.Loaded -= new RoutedEventHandler(UnitViewControl_Loaded);
                            m_timer.Elapsed -= new ElapsedEventHandler(m_timer_Elapsed);
                            m_timer.Stop();
                            m_timer.Enabled = false;
                            imgV1.Source = null;
                            imgV2.Source = null;
                            imgV3.Source = null;
                            imgV4.Source = null;
                            imgV5.Source = null;
                            imgV6.Source = null;
                            imgV7.Source = null;
                            imgV8.Source = null;

                            return;

                        }
                        UpdateValve(imgVal1, imgV1, 0);
                        UpdateValve(imgVal2, imgV2, 1);
                        UpdateValve(imgVal3, imgV3, 2);
                        UpdateValve(imgVal4, imgV4, 3);
                        UpdateValve(imgVal5, imgV5, 4);
                        UpdateValve(imgVal6, imgV6, 5);
                        UpdateValve(imgVal7, imgV7, 6);
                        UpdateValve(imgVal8, imgV8, 7);
                        m_animationIndex++;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }),new object[0]);
        }

        private void UpdateValve(Image arrowImage, Image animationImage, int plateIndex)
        {
            PlateData plate = m_unitViewCollection.ElementAt(plateIndex);

            ObservableCollection<BitmapSource> sequenceImages = null;
            // Example: a Y-directed plate with PressureYValue = -2 plays PressurePosImages. A
            // value of 0 counts as non-negative and plays PressureNegImages.
            double valveAct = (plate.IsValveYDirected) ? PressureYValue : PressureXValue;
            if (valveAct >= 0)
            {
                sequenceImages = plate.PressureNegImages;
            }
            else
            {
                sequenceImages = plate.PressurePosImages;
            }
            

            // A closed valve shows no animation frame, but it still gets its arrow image and
            // opacity.
            animationImage.Source = plate.IsValveOpen ? getSequenceImage(sequenceImages) : null;
            arrowImage.Source = plate.UnitViewValveImage;
            UpdateImageTransparency(arrowImage, plate);
        }

        private BitmapSource getSequenceImage(ObservableCollection<BitmapSource> imageCollection)
        {

            ulong count = (ulong)imageCollection.Count;
            // Taking the modulus by count + 1 adds one empty frame at the end of every cycle. With
            // 4 images, index 7 gives 7 % 5 = 2, the third image, while index 9 gives 4, which
            // equals count and returns null. An empty collection always gives 0 == count, so it
            // returns null.
            ulong animationIndex = m_animationIndex % (count + 1);
            if (animationIndex != count)
            {
                return imageCollection.ElementAt((int)animationIndex);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The checks run in order, and a later match overrides an earlier one, so a disabled valve
        /// ends at 0.2 even when open. An enabled plate with IsValveData false keeps whatever
        /// opacity it had before.
        /// </summary>
        private void UpdateImageTransparency(Image valveImage, PlateData plate)
        {
            if (plate == null)
            {
                return;
            }
            if (plate.IsValveOpen && plate.IsValveData)
            {
                valveImage.Opacity = 1;
            }
            if (!plate.IsValveOpen && plate.IsValveData)
            {
                valveImage.Opacity = .3;
            }
            if (!plate.IsValveEnable)
            {
                valveImage.Opacity = 0.2;
            }
        }
    }
}

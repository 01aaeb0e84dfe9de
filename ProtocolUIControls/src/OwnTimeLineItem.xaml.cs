/*
 * Lays out a grid of colored rows, one per color, and hides the rows beyond the requested count.
 * Row i is matched by name to a Border "t" followed by i+1, which is painted with color i. The
 * visible rows share the height equally through star sizing.
 */
using ProtocolControlsViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ProtocolUIControls
{
    /// <summary>
    /// Interaction logic for OwnTimeLineItem.xaml
    /// </summary>
    public partial class OwnTimeLineItem : UserControl
    {
        public OwnTimeLineItem()
        {
            InitializeComponent();
        }

        public OwnTimeLineItem(int DisplayCount, List<Color> ColorsToSet)
        {
            InitializeComponent();
            SetRowsasPerRequirements(DisplayCount, ColorsToSet);
        }

        /// <summary>
        /// Set Height to '0' for not require border,
        /// set height to star,which is '1', so rest space will be adjusted proportionally,
        /// </summary>
        /// <param name="DisplayCount"></param>
        /// <param name="ColorsToSet"></param>
        private void SetRowsasPerRequirements(int DisplayCount, List<Color> ColorsToSet)
        {
            // Every row defined in the XAML is visited, so ColorsToSet needs an entry for each
            // index below both DisplayCount and the row count, or the indexer throws. Any extra
            // colors are ignored.
            for (int i = 0; i < ControlGrid.RowDefinitions.Count(); i++)
            {
                if (i >= DisplayCount)
                {
                    // A zero height together with Collapsed takes the row out of the layout. For
                    // example, with four rows and a DisplayCount of 2, rows 0 and 1 each get half
                    // the height and rows 2 and 3 get none.
                    ControlGrid.RowDefinitions[i].Height = new GridLength(0);
                    Border t = ControlGrid.FindName("t" + (i + 1)) as Border;
                    if (t != null) t.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ControlGrid.RowDefinitions[i].Height = new GridLength(1, GridUnitType.Star);
                    Border t = ControlGrid.FindName("t" + (i + 1)) as Border;
                    if (t != null)
                    {
                        t.Visibility = Visibility.Visible;
                        // Color.ToString gives a hex string, which BrushConverter parses back into
                        // a solid brush. With zero thickness, only the background shows.
                        t.BorderBrush = (SolidColorBrush)(new BrushConverter().ConvertFromString(ColorsToSet[i].ToString()));
                        t.BorderThickness = new Thickness(0);
                        t.Background= (SolidColorBrush)(new BrushConverter().ConvertFromString(ColorsToSet[i].ToString()));
                    }
                }

            }
        }
    }
}

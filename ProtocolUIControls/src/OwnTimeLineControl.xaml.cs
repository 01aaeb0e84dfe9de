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
    /// Interaction logic for OwnTimeLineControl.xaml
    /// </summary>
    public partial class OwnTimeLineControl : UserControl
    {
        public OwnTimeLineControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list must be non-null; its count sets how many stripes the item shows.
        /// </summary>
        public OwnTimeLineControl(List<Color> selectedColors)
        {
            InitializeComponent();
            LoadTimeLineItems(selectedColors);
        }

        /// <summary>
        /// Generate a time line item showing the selected colors, based on its count
        /// which is set to grid,grid maintains the layout by itself
        /// </summary>
        /// <param name="selectedColors"></param>
        private void LoadTimeLineItems(List<Color> selectedColors)
        {
            // OwnTimeLineItem has only eight rows, so colors past the eighth are ignored, and an
            // empty list collapses every row.
            OwnTimeLineItem itemToGenerate = new OwnTimeLineItem(selectedColors.Count,selectedColors);
            objgrid.Children.Add(itemToGenerate);
        }
    }
}

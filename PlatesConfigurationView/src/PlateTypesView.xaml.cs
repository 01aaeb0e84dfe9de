using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommonUIControl;
 
namespace PlatesConfigurationView
{
    public partial class PlateTypesView : Window
    {
        private PlateTypesViewModel m_plateTypesViewModel;
        
        public PlateTypesView()
        {
            this.InitializeComponent();
            m_plateTypesViewModel = new PlateTypesViewModel();
            DataContext = m_plateTypesViewModel;
            // The plate types are loaded from the Loaded handler rather than the constructor, so
            // the window is already on screen when the work starts.
            this.Loaded += new RoutedEventHandler(PlateTypesView_Loaded);
        }

        /// <summary>
        /// Handles the Loaded event of the PlateTypesView control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void PlateTypesView_Loaded(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            grdButtons.IsEnabled = false;
            // Background priority lets the wait cursor and the disabled buttons render before
            // Initialize runs. The work still runs on the UI thread, so the window does not
            // respond until it finishes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Show all existing plate types
                    m_plateTypesViewModel.Initialize();

                    // The grid gets the PlateTypes collection as its own DataContext instead of
                    // inheriting the window's view model.
                    platetypesdatagrid.DataContext = m_plateTypesViewModel.PlateTypes;

                    // If the view model sets its error flag, the window closes right after
                    // binding. The finally block still runs afterward.
                    if (m_plateTypesViewModel.CheckErrorFlag == true)
                    {
                        this.Close();
                    }

                }
                catch (Exception ex)
                {
                    // After a failure the message is shown and the window stays open.
                    ValvatroMessageBox.Show(string.Format("Error while loading Plate Types. \n {0}", ex.Message));
                }
                finally
                {
                    // This runs on success, on failure and after Close, so the buttons are always
                    // re-enabled. Setting Cursor to null drops the wait cursor.
                    grdButtons.IsEnabled = true;
                    Cursor = null;
                }
            }), DispatcherPriority.Background);
        }

        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            // Callers read Tag after the window closes to tell an OK close from any other close.
            Tag = "OK";
            Close();
        }
        
        private void DataGrid_AutoGeneratingColumn_1(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            switch (e.Column.Header.ToString())
            {
                case "PlateName":
                    e.Column.Visibility = Visibility.Collapsed;
                    break;
                case "PlateFullName":
                    e.Column.Header = "Plate Types";
                    e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
                    e.Column.CellStyle = Resources["PlateNameCellStyle"] as Style;
                    break;
                case "PlateFilePath":
                    e.Column.Visibility = Visibility.Collapsed;
                    break;
                default:
                    Style myCheckBoxStyle;
                    DataTemplate newTemplate;
                    DataGridTemplateColumn newColumn;

                    newColumn = new DataGridTemplateColumn();

                    //1. define a header for this column
                    newColumn.Header = e.Column.Header;
                    // A star width of 1 makes all check box columns share the remaining width
                    // equally.
                    e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    newColumn.Width = e.Column.Width;


                    //2. create the binding along your path. 
                    Binding textBinding = new Binding(e.Column.Header.ToString());
                    // TwoWay with PropertyChanged writes each check or uncheck to the row object
                    // at once, without waiting for the cell edit to commit.
                    textBinding.Mode = BindingMode.TwoWay;
                    textBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

                    //3. Create the data template with a checkbox.
                    FrameworkElementFactory checkBox = new FrameworkElementFactory(typeof(CheckBox));
                    checkBox.SetBinding(CheckBox.IsCheckedProperty, textBinding);

                    //4. add a style.
                    myCheckBoxStyle = new Style(typeof(CheckBox));
                    Trigger myTrigger = new Trigger();
                    myTrigger.Property = CheckBox.IsCheckedProperty;
                    // When the bound value is null, the check box is collapsed, so that cell shows
                    // as empty instead of as an indeterminate box.
                    myTrigger.Value = null;
                    Setter mySetter = new Setter(CheckBox.VisibilityProperty, Visibility.Collapsed);
                    myTrigger.Setters.Add(mySetter);
                    myCheckBoxStyle.Triggers.Add(myTrigger);
                    checkBox.SetValue(CheckBox.StyleProperty, myCheckBoxStyle);

                    //5. create the data template and assign it the elements created above.
                    newTemplate = new DataTemplate();
                    newTemplate.VisualTree = checkBox;

                    //6. assign any style you want... in this case, I applied the CellStyle property.

                    Style newStyle = Resources["ManifoldCellStyle"] as Style;

                    //7. assign the template and any other properties you want.
                    newColumn.CellTemplate = newTemplate;
                    newColumn.CellStyle = newStyle;
                    // Template columns have no sort path of their own, so setting the property
                    // name keeps header-click sorting working.
                    newColumn.SortMemberPath = e.Column.Header.ToString();

                    //8. swap out the automatically generated column.
                    e.Column = newColumn;
                    break; 
            }
           

            
        }
    }
}

/*
 * Lets the user edit a pressure held in kPa by typing it in psi inside a popup. The bound Value
 * and the MinimumRange/MaximumRange limits stay in kPa. Each time the popup opens, they are
 * converted to psi and loaded into the numeric spinner. OK converts the spinner's psi back to kPa
 * and writes Value, while Cancel just closes. During editing, the spinner value is kept non-null
 * and within limits, a text line shows psi with its kPa equivalent, and only number and navigation
 * keys reach the spinner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLibrary;
using Xceed.Wpf.Toolkit;

namespace CommonUIControl
{
    /// <summary>
    /// Interaction logic for PSIConverterControl.xaml
    /// </summary>
    public partial class PSIConverterControl : UserControl
    {
        #region Dependency Property
        public static readonly DependencyProperty MaximumRangeProperty = DependencyProperty.Register("MaximumRange", typeof(double), typeof(PSIConverterControl), 
                                                                                                        new PropertyMetadata((double)0, (d, e) =>
                                                                                                        {
                                                                                                            if (d != null)
                                                                                                            {
                                                                                                                if (e.NewValue != null && e.NewValue is double)
                                                                                                                {
                                                                                                                    double dMaximumRange = 100;
                                                                                                                    // The new limit round-trips through its own text;
                                                                                                                    // the decimal cast that follows throws for NaN,
                                                                                                                    // infinity or values outside the decimal range.
                                                                                                                    Double.TryParse(e.NewValue.ToString(), out dMaximumRange);
                                                                                                                    ((PSIConverterControl)d).PSINumericUpDownCtrl.Maximum = (decimal)dMaximumRange;
                                                                                                                }
                                                                                                            }
                                                                                                        }));

        public static readonly DependencyProperty MinimumRangeProperty = DependencyProperty.Register("MinimumRange", typeof(double), typeof(PSIConverterControl),
                                                                                                        new PropertyMetadata((double)0, (d, e) =>
                                                                                                        {
                                                                                                            if (d == null)
                                                                                                            {
                                                                                                                return;
                                                                                                            }

                                                                                                            // Same as the maximum callback, but also returns
                                                                                                            // early when the owner is not a PSIConverterControl.
                                                                                                            if (!(d is PSIConverterControl))
                                                                                                            {
                                                                                                                return;
                                                                                                            }

                                                                                                            if (e.NewValue != null && e.NewValue is double)
                                                                                                            {
                                                                                                                double dMinimumRange = 100;
                                                                                                                Double.TryParse(e.NewValue.ToString(), out dMinimumRange);
                                                                                                                ((PSIConverterControl)d).PSINumericUpDownCtrl.Minimum = (decimal)dMinimumRange;
                                                                                                            }
                                                                                                        }));

        /// <summary>
        /// Value is in kPa; the change callback does nothing, so a new Value reaches the spinner
        /// only when the popup next opens.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(PSIConverterControl),
                                                                                                new PropertyMetadata((double)0, (d, e) =>
                                                                                                {
                                                                                                   
                                                                                                }));

        public double MaximumRange
        {
            get { return (double)GetValue(MaximumRangeProperty); }
            set { SetValue(MaximumRangeProperty, value); }
        }

        public double MinimumRange
        {
            get { return (double)GetValue(MinimumRangeProperty); }
            set { SetValue(MinimumRangeProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// psi per kPa (1 kPa = 0.145037738 psi), so KPAtoPSI multiplies by it and PSItoKPA divides
        /// by it.
        /// </summary>
        private const double PSI_CONSTANT = 0.145037738;
        #endregion

        #region Conversion functions
        /// <summary>
        /// For example, 100 kPa × 0.145037738 = 14.5037738 psi.
        /// </summary>
        private double KPAtoPSI(double kpaVAlue)
        {
            double dConvertedValue = 0;
            dConvertedValue = kpaVAlue * PSI_CONSTANT;

            return dConvertedValue;
        }

        /// <summary>
        /// For example, 14.50 psi / 0.145037738 ≈ 99.974 kPa, so after the popup's 2-decimal
        /// rounding a round trip need not return the exact kPa value.
        /// </summary>
        private double PSItoKPA(double psiVAlue)
        {
            double dConvertedValue = 0;
            dConvertedValue = psiVAlue / PSI_CONSTANT;

            return dConvertedValue;
        }

        /// <summary>
        /// Value.Value throws on an empty spinner, which ValueChanged prevents by replacing null
        /// with 0. For example, 14.50 psi shows as "14.50 psi = 100.0 kPa", with the kPa rounded to
        /// one decimal and separators taken from the current culture.
        /// </summary>
        private void updateConvertedText()
        {
            double dEnteredPSI = (double)PSINumericUpDownCtrl.Value.Value;
            double dEqvKPA = PSItoKPA(dEnteredPSI);

            txtConvertedValue.Text = string.Format("{0} psi = {1} kPa", dEnteredPSI.ToString("N2"), dEqvKPA.ToString("N1"));
        }
        #endregion

        #region UI Events
        public PSIConverterControl()
        {
            InitializeComponent();

            // Every opening reloads the limits and value from the kPa properties, so edits from an
            // earlier cancelled opening are not kept.
            myPopup.Opened += myPopup_Opened;
        }

        private void myPopup_Opened(object sender, EventArgs e)
        {
            // For example, a Value of 100 kPa gives 14.5037738 psi, which loads as 14.50 after
            // rounding below.
            double dPSIValue = KPAtoPSI(this.Value);

            //Convert maximum range value.
            double dMaximumValue = KPAtoPSI(this.MaximumRange);
            // Limits are converted on each open because the property callbacks store the raw kPa
            // numbers, and before the value is loaded so that it is clamped against psi limits.
            PSINumericUpDownCtrl.Maximum = (decimal)dMaximumValue;
            
            //Convert minimum range value.
            double dMinimumValue = KPAtoPSI(this.MinimumRange);
            PSINumericUpDownCtrl.Minimum = (decimal)dMinimumValue;

            // Rounding to 2 decimals matches the N2 text; this assignment raises ValueChanged,
            // which clamps the value to the limits just set.
            PSINumericUpDownCtrl.Value = (decimal)Math.Round(dPSIValue, 2);
            // Called directly as well, because assigning the value the spinner already holds
            // raises no ValueChanged, and the text would keep its old content.
            updateConvertedText();

            // Typing starts in the spinner at once.
            PSINumericUpDownCtrl.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e) 
        {
            // dPSIValue here holds the kPa result; for example, 14.50 psi writes about 99.974 kPa
            // back to Value.
            double dPSIValue = PSItoKPA((double)PSINumericUpDownCtrl.Value.Value);
            this.Value = dPSIValue;
            myPopup.IsOpen = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) 
        {
            // Value is left untouched, and the next opening reloads it.
            myPopup.IsOpen = false;
        }

        private void PSINumericUpDownCtrl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Assigning 0 raises ValueChanged again, so the nested call clamps and refreshes the
            // text before this call continues.
            if (PSINumericUpDownCtrl.Value == null)
            {
                PSINumericUpDownCtrl.Value = 0;
            }

            // Limits are in psi here; for example, with limits 0 to 14.50, a typed 20 becomes
            // 14.50.
            if (PSINumericUpDownCtrl.Value < PSINumericUpDownCtrl.Minimum)
            {
                PSINumericUpDownCtrl.Value = PSINumericUpDownCtrl.Minimum;
            }

            if (PSINumericUpDownCtrl.Value > PSINumericUpDownCtrl.Maximum)
            {
                PSINumericUpDownCtrl.Value = PSINumericUpDownCtrl.Maximum;
            }

            updateConvertedText();
        }

        private void PSINumericUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Swallowed in preview so the spinner's own arrow-key stepping cannot change the
            // value.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true; //Disable up & down key 
                return;
            }            

            // Keys that pass are digits from either row, the decimal point and comma, minus,
            // Enter, Escape, Backspace, Delete, Left, Right and Tab. Every other key, including
            // letters and Space, is marked handled and never reaches the spinner.
            if (!((e.Key >= Key.D0 && e.Key <= Key.D9)
            || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            || e.Key == Key.Decimal
            || e.Key == Key.OemPeriod
            || e.Key == Key.OemComma
            || e.Key == Key.OemMinus
            || e.Key == Key.Subtract
            || e.Key == Key.Return
            || e.Key == Key.Enter
            || e.Key == Key.Escape
            || e.Key == Key.Back
            || e.Key == Key.Delete
            || e.Key == Key.Left
            || e.Key == Key.Right
            || e.Key == Key.Tab))
            {
                e.Handled = true;
            }
        }
        #endregion
    }
}

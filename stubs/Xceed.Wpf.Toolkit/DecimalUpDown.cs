// Replaces Xceed.Wpf.Toolkit.DecimalUpDown of the Extended WPF Toolkit (Xceed.Wpf.Toolkit.dll): a decimal?
// editor that parses the typed text (current culture), clamps to Minimum/Maximum, steps by Increment and
// raises ValueChanged.
using System;
using System.Globalization;
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class DecimalUpDown : UpDownBase<decimal?>
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(decimal), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(decimal.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(decimal), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(decimal.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(decimal), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(1m));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(string.Empty, (d, e) => ((DecimalUpDown)d).RefreshText()));

        static DecimalUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DecimalUpDown), new FrameworkPropertyMetadata(typeof(DecimalUpDown)));
        }

        public decimal Minimum
        {
            get { return (decimal)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public decimal Maximum
        {
            get { return (decimal)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public decimal Increment
        {
            get { return (decimal)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        protected override decimal? OnCoerceValue(decimal? value)
        {
            if (value == null)
            {
                return null;
            }
            if (value.Value < Minimum)
            {
                return Minimum;
            }
            if (value.Value > Maximum)
            {
                return Maximum;
            }
            return value;
        }

        protected override bool TryParseText(string text, out decimal? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            decimal parsed;
            if (decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }

        protected override string ConvertValueToText(decimal? value)
        {
            return value.HasValue ? value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
        }

        protected override void OnIncrement()
        {
            Value = Value.HasValue ? Math.Min(Value.Value + Increment, Maximum) : Math.Max(0m, Minimum);
        }

        protected override void OnDecrement()
        {
            Value = Value.HasValue ? Math.Max(Value.Value - Increment, Minimum) : Math.Max(0m, Minimum);
        }
    }
}

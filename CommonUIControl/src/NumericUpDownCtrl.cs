using Xceed.Wpf.Toolkit;

namespace CommonUIControl
{
    /// <summary>
    /// The application's numeric editor: Xceed's DecimalUpDown (Value, Minimum, Maximum, ValueChanged).
    /// </summary>
    public class NumericUpDownCtrl : DecimalUpDown
    {
    }
}

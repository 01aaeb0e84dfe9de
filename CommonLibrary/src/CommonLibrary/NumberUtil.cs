using System.Globalization;

namespace CommonLibrary
{
    /// <summary>
    /// Number text of protocol files, settings and run data: always with the invariant culture,
    /// so a file reads the same on every machine.
    /// </summary>
    public static class NumberUtil
    {
        public static double stringToDouble(string text, out bool success)
        {
            double value;
            success = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return success ? value : 0;
        }

        public static string doubleToString(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}

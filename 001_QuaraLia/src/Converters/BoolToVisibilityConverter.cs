/*
 * Three one-way-friendly WPF value converters. The first turns a bool, int, string or any other
 * object into Visibility, and an optional "Invert" parameter flips the result. The second negates
 * booleans in both directions. The third picks one of two shared, frozen brushes depending on
 * whether the value is true. Only InverseBoolConverter supports ConvertBack; the other two throw
 * NotSupportedException, so they fit one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuaraLia.Converters
{
    /// <summary>
    /// Converts boolean values to WPF Visibility.
    /// True = Visible, False = Collapsed (or opposite with parameter "Invert")
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Truthiness rules: a bool is used as is, an int counts only when positive (0 and -1
            // both collapse), a string counts only when not blank ("  " collapses), any other
            // non-null object counts as visible, and null collapses.
            bool visible = value is bool b ? b : 
                          value is int i ? i > 0 : 
                          value is string s ? !string.IsNullOrWhiteSpace(s) :
                          value != null;

            // The comparison is exact and case-sensitive, so a parameter of "invert" leaves the
            // result unchanged.
            if (parameter is string p && p == "Invert")
                visible = !visible;

            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Inverts a boolean value.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Values that are not bool, including null, pass through unchanged instead of failing.
            if (value is bool b)
                return !b;
            return value;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Mirrors Convert, so a two-way binding round-trips: true becomes false on the way in
            // and true again on the way back.
            if (value is bool b)
                return !b;
            return value;
        }
    }

    /// <summary>
    /// Returns a green brush for bool=true (completed), dim gray for false (pending).
    /// </summary>
    public class BoolToCheckColorConverter : IValueConverter
    {
        private static readonly System.Windows.Media.SolidColorBrush Done
            = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(86, 211, 100));

        private static readonly System.Windows.Media.SolidColorBrush Pending
            = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 148, 158));

        /// <summary>
        /// Freezing makes the static brushes immutable and usable from any thread, which matters
        /// because every instance of this converter and every binding share them.
        /// </summary>
        static BoolToCheckColorConverter()
        {
            Done.Freeze();
            Pending.Freeze();
        }

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Done : Pending;

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

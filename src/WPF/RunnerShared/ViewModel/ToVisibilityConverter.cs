/*
 * One-way converter that maps a bool, a string or any object onto one of two configurable
 * Visibility values. ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  sealed class ToVisibilityConverter: IValueConverter
  {
    public Visibility False {get; set;} = Visibility.Collapsed;

    /// <summary>
    /// The default here is Visibility.Visible, which is the enum's zero value.
    /// </summary>
    public Visibility True {get; set;}

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      switch (value)
      {
        case bool b:
          return b ? True : False;

        case string s:
          // Empty or whitespace-only strings count as false.
          return string.IsNullOrWhiteSpace(s) ? False : True;

        default:
          // Any other value counts as true, and null counts as false.
          return value == null ? False : True;
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}

/*
 * WPF value converter that picks one of four configured geometries for a MessageBoxIcon, one way
 * only.
 */
using VallaVio.Targets.Shared.Interfaces;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VallaVio.WPF.RunnerShared.UI
{
  internal class MessageBoxIconPathConverter : IValueConverter
  {
    public Geometry Error { get; set; }
    public Geometry Information { get; set; }
    public Geometry Question { get; set; }
    public Geometry Warning { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      switch ((MessageBoxIcon)value)
      {
        case MessageBoxIcon.Error:
          return Error;

        case MessageBoxIcon.Question:
          return Question;

        case MessageBoxIcon.Warning:
          return Warning;

        case MessageBoxIcon.Information:
          return Information;

        // None, or any value outside the enum, yields null instead of a geometry.
        default:
          return null;
      }
    }

    /// <summary>
    /// Only icon-to-geometry conversion exists; converting back always throws
    /// NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}

using System.Globalization;
using System.Windows.Data;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Applies the already structured localization catalogue to bound UI values.</summary>
public sealed class EvidenceConverter : IValueConverter
{
	/// <summary>Translates string values through the catalogue; other values pass through unchanged.</summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is string s ? s.T() : value;
	/// <summary>Read-only text must never become a hidden writeable value.</summary>
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

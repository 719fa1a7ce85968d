using System.Windows.Markup;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Delegates only short UI text requests to the shared catalog.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension(string text):MarkupExtension
{
	/// <summary>Message catalog key retained during XAML-to-runtime markup expansion.</summary>
	public string Text { get; } = text;
	/// <summary>Returns either a found message or its fixed safe placeholder.</summary>
	public override object ProvideValue(IServiceProvider? serviceProvider) => Text.T();
}

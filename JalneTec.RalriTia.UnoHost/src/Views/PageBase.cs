using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using JalneTec.RalriTia.ViewModels;

namespace JalneTec.RalriTia.Views;

public class PageBase : Page {
	public PageBase() { }

	protected override void OnDataContextChanged(DependencyPropertyChangedEventArgs e) {
		// Null and ShellViewModel contexts return before the base call, so the content keeps its
		// previous context and the base handler is skipped.
		if (e.NewValue == null || e.NewValue is ShellViewModel) { return; }
		if (Content is UIElement element) {
			element.DataContext = e.NewValue;
		}
		base.OnDataContextChanged(e);
	}
}

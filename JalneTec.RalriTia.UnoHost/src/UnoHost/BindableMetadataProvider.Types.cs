using Uno.UI.DataBinding;

namespace JalneTec.RalriTia.UnoHost
{
	public partial class BindableMetadataProvider
	{
		/// <summary>
		/// Uno's XAML compiler fills the table of bindable types; without it no type is registered,
		/// so every lookup finds nothing.
		/// </summary>
		public IBindableType GetBindableTypeByFullName(string fullName) => null!;
	}
}

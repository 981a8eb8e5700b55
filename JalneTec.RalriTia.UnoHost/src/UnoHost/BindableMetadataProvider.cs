/*
 * Answers Uno binding metadata lookups for a runtime type by passing its full name to the
 * name-based lookup.
 */
using System;
using Uno.UI.DataBinding;

namespace JalneTec.RalriTia.UnoHost
{
	public partial class BindableMetadataProvider : IBindableMetadataProvider
	{
		/// <summary>
		/// Fixed table of 853 slots, allocated once per provider instance.
		/// </summary>
		private readonly IBindableType[] _bindableTypes = new IBindableType[853];

		public BindableMetadataProvider()
		{
		}

		/// <summary>
		/// A null type throws here before any lookup runs.
		/// </summary>
		public IBindableType GetBindableTypeByType(global::System.Type type) => GetBindableTypeByFullName(type.FullName);
	}
}

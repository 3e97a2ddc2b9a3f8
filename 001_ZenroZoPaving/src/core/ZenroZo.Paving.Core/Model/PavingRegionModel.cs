using ZenroZo.Paving.Core.Layout;

namespace ZenroZo.Paving.Core.Model {

	/// <summary>Whole record for one paving region: identity + input data.</summary>
	public sealed class PavingRegionModel {
		public string Id;
		/// <summary>
		/// Starts as an empty LayoutInput. Save substitutes a default when Input is null.
		/// </summary>
		public LayoutInput Input = new LayoutInput();
	}

}

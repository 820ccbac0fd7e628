/*
 * The palette of fixed RGB colours shared by the UI controls, such as the Spinner's default ring
 * and arc colours.
 */
namespace SDKHelper.AcceleratorCommon.UI.Styles
{
	using System.Windows.Media;

	public static class TelvonexColors
	{
		/// <summary>
		/// Color is a struct, so each use gets a copy; controls need brushes made from these
		/// values, as Spinner does. Blues darken from Blue2 to Blue5.
		/// </summary>
		public static readonly Color Blue2 = Color.FromRgb(120, 217, 255);

		public static readonly Color Blue3 = Color.FromRgb(61, 200, 255);

		public static readonly Color Blue4 = Color.FromRgb(0, 157, 220);

		public static readonly Color Blue5 = Color.FromRgb(0, 130, 181);

		public static readonly Color Green = Color.FromRgb(141, 198, 63);

		/// <summary>
		/// Greys run from the lightest, Grey1, to the darkest, Grey11, each step lowering all three
		/// channels.
		/// </summary>
		public static readonly Color Grey1 = Color.FromRgb(250, 250, 250);

		public static readonly Color Grey2 = Color.FromRgb(244, 244, 244);

		public static readonly Color Grey3 = Color.FromRgb(230, 230, 230);

		public static readonly Color Grey4 = Color.FromRgb(205, 205, 205);

		public static readonly Color Grey5 = Color.FromRgb(178, 178, 178);

		public static readonly Color Grey6 = Color.FromRgb(140, 140, 140);

		public static readonly Color Grey7 = Color.FromRgb(102, 102, 102);

		public static readonly Color Grey8 = Color.FromRgb(77, 77, 77);

		public static readonly Color Grey9 = Color.FromRgb(55, 55, 55);

		public static readonly Color Grey10 = Color.FromRgb(43, 43, 43);

		public static readonly Color Grey11 = Color.FromRgb(31, 31, 31);

		public static readonly Color Red = Color.FromRgb(237, 26, 59);

		/// <summary>
		/// Yellows deepen from Yellow1 to Yellow5.
		/// </summary>
		public static readonly Color Yellow1 = Color.FromRgb(255, 248, 227);

		public static readonly Color Yellow2 = Color.FromRgb(255, 233, 169);

		public static readonly Color Yellow3 = Color.FromRgb(255, 219, 110);

		public static readonly Color Yellow4 = Color.FromRgb(255, 204, 51);

		public static readonly Color Yellow5 = Color.FromRgb(240, 180, 0);
	}
}

/*
 * A busy indicator whose arc turns once a second, repeating, from the moment it is loaded; its
 * ring and arc colours come from two brush dependency properties that default to palette colours.
 */
namespace SDKHelper.AcceleratorCommon.UI.Controls
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using SDKHelper.AcceleratorCommon.UI.Styles;

	public partial class Spinner : UserControl
	{
		public Spinner()
		{
			this.InitializeComponent();
		}

		public Brush BackgroundBrush
		{
			get => this.GetValue(BackgroundBrushProperty) as Brush;

			set => this.SetValue(BackgroundBrushProperty, value);
		}

		public Brush ProgressBrush
		{
			get => this.GetValue(ProgressBrushProperty) as Brush;

			set => this.SetValue(ProgressBrushProperty, value);
		}

		/// <summary>
		/// One default brush object is shared by every Spinner that does not set its own; Grey2
		/// colours the ring and Blue4 the arc.
		/// </summary>
		public static readonly DependencyProperty BackgroundBrushProperty =
			DependencyProperty.Register(
				nameof(BackgroundBrush),
				typeof(Brush),
				typeof(Spinner),
				new PropertyMetadata(new SolidColorBrush(TelvonexColors.Grey2)));

		public static readonly DependencyProperty ProgressBrushProperty =
			DependencyProperty.Register(
				nameof(ProgressBrush),
				typeof(Brush),
				typeof(Spinner),
				new PropertyMetadata(new SolidColorBrush(TelvonexColors.Blue4)));
	}
}

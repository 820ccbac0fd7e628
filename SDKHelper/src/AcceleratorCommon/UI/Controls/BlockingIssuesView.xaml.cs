/*
 * A WPF control showing an illustration, a heading, a subheading and a scrolling list of blocking
 * issues, each shown as a location above a message. Its values are dependency properties that the
 * control's markup binds to, so setting them from code or through a binding updates the display.
 */
namespace SDKHelper.AcceleratorCommon.UI.Controls
{
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;

	/// <summary>
	/// Immutable; both values are set once in the constructor and shown as the item's two lines.
	/// </summary>
	public sealed class BlockingIssueItem
	{
		public BlockingIssueItem(string location, string message)
		{
			this.Location = location;
			this.Message = message;
		}

		public string Location { get; }

		public string Message { get; }
	}

	public partial class BlockingIssuesView : UserControl
	{
		public BlockingIssuesView()
		{
			this.InitializeComponent();
		}

		public string Heading
		{
			get => (string)this.GetValue(HeadingProperty);

			set => this.SetValue(HeadingProperty, value);
		}

		public string Subheading
		{
			get => (string)this.GetValue(SubheadingProperty);

			set => this.SetValue(SubheadingProperty, value);
		}

		public IEnumerable<BlockingIssueItem> Issues
		{
			get => (IEnumerable<BlockingIssueItem>)this.GetValue(IssuesProperty);

			set => this.SetValue(IssuesProperty, value);
		}

		public ImageSource Illustration
		{
			get => (ImageSource)this.GetValue(IllustrationProperty);

			set => this.SetValue(IllustrationProperty, value);
		}

		public static readonly DependencyProperty HeadingProperty =
				 DependencyProperty.Register(nameof(Heading), typeof(string), typeof(BlockingIssuesView));

		public static readonly DependencyProperty SubheadingProperty =
				DependencyProperty.Register(
				nameof(Subheading),
				typeof(string),
				typeof(BlockingIssuesView));

		/// <summary>
		/// No metadata is given, so Issues starts as null and the list stays empty until a sequence
		/// is set.
		/// </summary>
		public static readonly DependencyProperty IssuesProperty =
			DependencyProperty.Register(
			nameof(Issues),
			typeof(IEnumerable<BlockingIssueItem>),
			typeof(BlockingIssuesView));

		public static readonly DependencyProperty IllustrationProperty =
			DependencyProperty.Register(
				nameof(Illustration),
				typeof(ImageSource),
				typeof(BlockingIssuesView));
	}
}

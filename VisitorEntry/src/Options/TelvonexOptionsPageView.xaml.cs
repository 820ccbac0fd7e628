/*
 * Code-behind for the visitor e-mail options page: the page object becomes the data context,
 * tooltips are set, and a pop-up add menu inserts bracketed placeholder tags into the mail
 * template. A mouse-up in the template stores the caret position, and each menu button click
 * inserts "[ButtonName]" there, then moves the stored position past it so later inserts follow in
 * order. The menu is created once, reused, and hidden when it raises its deactivated event.
 * Exceptions from showing the menu or inserting are sent to the tracker instead of being rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VisitorEntry.Options;

public partial class TelvonexOptionsPageView : UserControl {
	private AddMenu? addMenu;
	/// <summary>
	/// Insert position for the next placeholder, starting at 0. Only a mouse-up in the template and
	/// each insert change it, so caret moves made with the keyboard are not picked up.
	/// </summary>
	private int textBoxMailTemplateMarkerIndex;

	public TelvonexOptionsPageView(TelvonexOptionsPage page) {
		DataContext = page;
		InitializeComponent();
		SetToolTips();
		TextBoxMailTemplate.PreviewMouseLeftButtonUp += TextBoxMailTemplate_MouseUp;
	}

	/// <summary>
	/// The send-on-close checkbox is not touched here, so it stays enabled for non-administrators.
	/// </summary>
	public void SetAdministratorSettings(bool loggedUserIsAdministrator) {
		CCMail.IsEnabled = loggedUserIsAdministrator;
		BCCCheckBox.IsEnabled = loggedUserIsAdministrator;
		TextBoxMailSubject.IsEnabled = loggedUserIsAdministrator;
		TextBoxMailTemplate.IsEnabled = loggedUserIsAdministrator;
		AddButton.IsEnabled = loggedUserIsAdministrator;
	}

	private void TextBoxMailTemplate_MouseUp(object sender, MouseButtonEventArgs e) {
		textBoxMailTemplateMarkerIndex = TextBoxMailTemplate.SelectionStart;
	}

	private void SetToolTips() {
		TextBoxMailTemplate.ToolTip = Properties.Resources.TooltipMailTemplate;
		CCMail.ToolTip = Properties.Resources.TooltipCCMail;
		BCCCheckBox.ToolTip = Properties.Resources.TooltipBCC;
		CheckedSendMailBox.ToolTip = Properties.Resources.TooltipSendMailWhenClosed;
	}

	#pragma warning disable CA1031
	private void Button_Click(object sender, RoutedEventArgs e) {
		try {
			ShowAddMenu(sender);
		} catch (Exception ex) {
			Tracker.Instance.TrackException(ex, "Options Add Menu Show Failed");
		}
	}
	#pragma warning restore CA1031

	private void ShowAddMenu(object sender) {
		if (addMenu is null) {
			addMenu = new AddMenu();
			addMenu.ButtonClicked += AddMenu_ButtonClicked;
			addMenu.FormDeactivated += AddMenu_FormDeactivated;
		}

		addMenu.Visibility = Visibility.Visible;
		SetMenuLocation((Button)sender);
		addMenu.Show();
	}

	private void AddMenu_FormDeactivated(object? sender, EventArgs e) {
		addMenu!.Visibility = Visibility.Hidden;
	}

	private void SetMenuLocation(Button button) {
		// The button's top-left corner on screen in device pixels; TransformFromDevice converts it
		// to device-independent units, with identity used when the button has no presentation
		// source.
		Point point = button.PointToScreen(default(Point));
		Matrix? matrix = PresentationSource.FromVisual(button)?.CompositionTarget?.TransformFromDevice;
		Matrix m = matrix ?? Matrix.Identity;
		var transformedPoint = m.Transform(point);

		addMenu!.Left = transformedPoint.X;
		// Places the menu 30 units below the button's top edge.
		addMenu.Top = transformedPoint.Y + 30;
	}

	#pragma warning disable CA1031
	private void AddMenu_ButtonClicked(object? sender, EventArgs e) {
		try {
			AddTextToTemplate(sender);
		} catch (Exception ex) {
			Tracker.Instance.TrackException(ex, "Options Template Insert Failed");
		}
	}
	#pragma warning restore CA1031

	private void AddTextToTemplate(object sender) {
		// For a button named FirstName the tag is "[FirstName]" (11 characters), so the marker
		// advances by 11. If the template text became shorter than the marker, Insert throws and
		// the caller passes the exception to the tracker.
		int textLength = $"[{((Button)sender).Name}]".Length;
		TextBoxMailTemplate.Text = TextBoxMailTemplate.Text.Insert(textBoxMailTemplateMarkerIndex, $"[{((Button)sender).Name}]");
		textBoxMailTemplateMarkerIndex += textLength;
	}
}

/*
 * Builds a page of external-control buttons and faders from the settings of an external control
 * manager, which it picks from the host's configured control type. The constructor resolves the
 * starting page, builds the page, and then subscribes to two streams. Control data updates are
 * routed through a map from status control id to buttons to recolor them; ids not in the map go to
 * the fader. Plugin settings changes for this manager trigger a full rebuild on the scheduler.
 * Rotary turns and short knob presses go to the page's knob button control, the fader, or the
 * focused menu item.
 */
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using JalneTec.RalriTia.Common;
using static JalneTec.RalriTia.Extensions.UiExtensions;
using Control = JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl.Control;
using Page = JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl.Page;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class ExtCtrlViewModel
	: BaseViewModel,
	IRotaryHandler,
	IItemSelector
{
	/// <summary>
	/// Chosen once in the constructor. Every control lookup, value write and settings read goes
	/// through it.
	/// </summary>
	private readonly IExtCtrlManager extCtrlManager;
	/// <summary>
	/// Page shown by UpdateFromSettings, falling back to the first configured page when null. It is
	/// set by the constructor argument or by a click in the Pages menu.
	/// </summary>
	private Page defaultPage;
	/// <summary>
	/// Fader of the last built section that has an enabled fader, or null when the page has none.
	/// It receives rotary turns, unfocused knob presses when there is no knob button control, and
	/// updates for ids not mapped to buttons.
	/// </summary>
	private ExtCtrlFaderViewModel faderViewModel;
	/// <summary>
	/// When set, a short press with nothing focused writes to this control instead of pressing the
	/// fader.
	/// </summary>
	private HiddenControl knobButtonControl;
	private readonly Uno.Extensions.Toolkit.IThemeService themeService;

	// Maps control id to tuple of menu item + control for updates
	private readonly Dictionary<string, List<(MenuItem menuItem, Control control)>> menuItemControlIdMapping = new();

	/// <summary>
	/// Used when a control reads as on; the white brush below is used when it reads as off or has
	/// no data yet.
	/// </summary>
	private readonly Microsoft.UI.Xaml.Media.Brush ButtonOnBackground = new SolidColorBrush(
			Windows.UI.Color.FromArgb(255/*A*/, 124/*R*/, 132/*G*/, 255/*B*/));
	private readonly Brush ButtonOffBackground = new SolidColorBrush(
			Windows.UI.Color.FromArgb(255/*A*/, 255/*R*/, 255/*G*/, 255/*B*/));
	// ReSharper disable once ArrangeAccessorOwnerBody

	public ObservableCollection<MenuFlyoutItem> Pages
	{
		get;
		private set;
	} = [];

	/// <summary>
	/// One view model per enabled section, in page order: either an ExtCtrlFaderViewModel or an
	/// ExtCtrlButtonsViewModel.
	/// </summary>
	public ObservableCollection<object> ColumnItems { get; } = [];

	/// <summary>
	/// Throws NotImplementedException for any external control type other than QSys or Symetrix. A
	/// Page argument is used directly. A string is matched against page Code and yields null, and
	/// so the first page, when nothing matches. Any other object leaves the page unset.
	/// </summary>
	public ExtCtrlViewModel(
		ILogger<ExtCtrlViewModel> logger,
		System.Reactive.Concurrency.IScheduler scheduler,
		IIoManager ioManager,
		IMyNavigator navigator,
		IConfigManager configManager,
		PortOperationManager portOperationManager,
		IStorageManager storageManager,
		IMenuFocusManager menuFocusManager,
		ISessionManager sessionManager,
		IMenuManager menuManager,
		IOutputManager outputManager,
		Uno.Extensions.Toolkit.IThemeService themeService,
		object page)
		: base(logger, scheduler, ioManager, configManager, portOperationManager,
			sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
	{
		this.themeService = themeService;
		switch (configManager.CurrentHostConfig.ExternalControlType)
		{
			case ExternalControlTypes.QSys:
				extCtrlManager = App.Host.Services.GetRequiredService<QSysManager>();
				break;

			case ExternalControlTypes.Symetrix:
				extCtrlManager = App.Host.Services.GetRequiredService<SymetrixManager>();
				break;

			default:
				throw new NotImplementedException();
		}

		switch (page)
		{
			case Page p:
				defaultPage = p;
				break;
			case string pageCode:
				defaultPage = extCtrlManager.Settings.Pages.FirstOrDefault(x => x.Code == pageCode);
				break;
		}

		BackCommand = new AsyncRelayCommand(async () =>
		{
			await navigator.NavigateBackOrHomeAsync(this);
		});

		// Builds the page before subscribing, so the id mapping is filled before the first data
		// update is handled.
		UpdateFromSettings();

		// Several buttons can share one status id, for example selector switches on one control
		// with different SelectorValues, so each mapped entry is recolored against its own
		// control.
		disposables.Add(
			extCtrlManager.ControlDataUpdated
				.ObserveOn(scheduler)
				.Subscribe(v =>
					{
					if (menuItemControlIdMapping.TryGetValue(v.controlId, out List<(MenuItem menuItem, Control control)> menuItems))
					{
						foreach ((MenuItem menuItem, Control control) in menuItems)
						{
							menuItem.SetBackground(GetMenuItemBackground(control, v.data));
							menuItem.Refresh();
						}
					}
					else
					{
						faderViewModel?.SetLevel(v.controlId, v.data);
					}
				}));

		// Only settings of this manager's plugin trigger a rebuild, and the rebuild is scheduled
		// rather than run on the notifying thread.
		disposables.Add(
			storageManager.PluginSettingsUpdated
				.Where(x => x.pluginName == extCtrlManager.PluginName)
				.Subscribe(v => this.scheduler.Schedule(UpdateFromSettings)));
	}

	/// <summary>
	/// With a SelectorValue the button is on only when data.Value equals it: SelectorValue 2 with
	/// Value 2 is on, while Value 3 is off. Without one, the value's string form is compared to the
	/// manager's TrueValue. Null data is always off.
	/// </summary>
	private Microsoft.UI.Xaml.Media.Brush GetMenuItemBackground(Control control, ExtCtrlControlData data)
	{
		if (data == null)
		{
			return ButtonOffBackground;
		}

		bool isOn = control.SelectorValue != null
			? data.Value == control.SelectorValue
			: data.Value.ToString() == extCtrlManager.TrueValue;

		return isOn ? ButtonOnBackground : ButtonOffBackground;
	}

	public Visibility PagesChevronVisibility
	{
		get
		{
			// The page chevron is shown only when there are at least two pages to switch between.
			return Pages.Count > 1
				? Visibility.Visible
				: Visibility.Collapsed;
		}
	}

	public string Title { get; set; }

	public async Task SelectorPressedShort(DependencyObject focusItem)
	{
		if (focusItem == null && knobButtonControl != null)
		{
			// State is read from StatusControlId when present, but the value is always written to
			// ControlId.
			ExtCtrlControlData controlData = extCtrlManager.GetControlData(knobButtonControl.StatusControlId ?? knobButtonControl.ControlId);

			if (knobButtonControl.ControlType == ControlTypes.SelectorSwitch)
			{
				double? isPosition = controlData?.Position;
				double? shouldBePosition = knobButtonControl.SelectorValue;

				// Avoid setting a control if it is already in the correct state,
				// this can cause an infinite loop if the control value is read back and causes a state change event.
				if (isPosition == shouldBePosition)
				{
					log.LogDebug("Control {ControlId} is already in state {State}", knobButtonControl.ControlId, controlData?.Position);
					return;
				}
			}

			// The value defaults to the SelectorValue text, else TrueValue. A lightning strike
			// with data toggles: Value 0 writes TrueValue, anything else writes FalseValue. A
			// selector switch always writes TrueValue, overriding both.
			string value = knobButtonControl.SelectorValue?.ToString() ?? extCtrlManager.TrueValue;
			if (controlData != null && knobButtonControl.ControlType == ControlTypes.LightningStrike)
			{
				// For lightning strikes, we want to toggle the value when tapped not just set true.
				value = controlData.Value == 0 ? extCtrlManager.TrueValue : extCtrlManager.FalseValue;
			}

			if (knobButtonControl.ControlType == ControlTypes.SelectorSwitch)
			{
				value = extCtrlManager.TrueValue;
			}

			extCtrlManager.SetValue(knobButtonControl.ControlId, value);
		}
		else if (focusItem == null)
		{
			if (faderViewModel != null)
			{
				await faderViewModel.SelectorPressedShort();
			}
		}
		else if (focusItem is FrameworkElement element)
		{
			if (element.DataContext is MenuItem menuItem)
			{
				menuItem.Tapped(menuFocusManager, navigator, scheduler, log, themeService);
			}
		}
	}

	public Task SelectorPressedLong(DependencyObject focusItem)
	{
		// No long press action
		return Task.CompletedTask;
	}

	private void UpdateFromSettings()
	{
		Settings settings = extCtrlManager.Settings;
		// Each page becomes a menu entry whose click makes it the current page and rebuilds the
		// whole view.
		Pages.ReplaceWith(
			settings.Pages.Select(x =>
			{
				MenuFlyoutItem result = new()
				{
					Text = x.Title
				};
				result.Click += (s, e) =>
				{
					// This handles changing the current page
					// If this is the only page it will just be a single item in the menu,
					// and no changing will happen.
					defaultPage = x;
					UpdateFromSettings();
				};
				return result;
			}));
			
		OnPropertyChanged(nameof(Pages));
		OnPropertyChanged(nameof(PagesChevronVisibility));
		
		Page page = defaultPage ?? settings.Pages.FirstOrDefault();
		if (page == null)
		{
			return;
		}

		Title = page.Title;
		knobButtonControl = page.KnobButtonControl;
		OnPropertyChanged(nameof(Title));

		List<object> columnItems = [];
		List<MenuItem> allMenuItems = [];
		// The page's own fader and buttons take the knob and the control updates from here on
		faderViewModel = null;
		// Without clearing, entries from the previous build would keep recoloring menu items that
		// are no longer shown.
		menuItemControlIdMapping.Clear();

		HashSet<int> sectionsWithControls = []; // Used to determine number of columns for sizing

		for (int sectionNo = 0; sectionNo < page.Sections.Count; sectionNo++)
		{
			Section s = page.Sections[sectionNo];
			// Disabled sections produce no column at all.
			if (!s.Enabled)
			{
				continue;
			}

			List<MenuItem> sectionMenuItems = [];

			List<MenuItem>
				sectionButtonItems = null;

			// Do we have a fader in this section?
			if (s.Controls.Any(x => x.Enabled && x.ControlType == ControlTypes.Fader))
			{
				// A section with any enabled fader becomes a fader column. Its switch controls
				// still get menu items and map entries, but no column shows them, since
				// sectionButtonItems stays null.
				faderViewModel = new(extCtrlManager, scheduler)
				{
					SectionTitle = s.Title,
				};

				columnItems.Add(faderViewModel);
			}
			else
			{
				ExtCtrlButtonsViewModel buttonsViewModel = new()
				{
					SectionTitle = s.Title,
				};
				columnItems.Add(buttonsViewModel);
				sectionButtonItems = buttonsViewModel.MenuItems;
			}

			foreach (Control control in s.Controls)
			{
				// Disabled controls and controls without a ControlId get no item and no mapping.
				if (!control.Enabled
					|| string.IsNullOrEmpty(control.ControlId)
					)
				{
					continue;
				}

				switch (control.ControlType)
				{
					case ControlTypes.LightningStrike:
					case ControlTypes.SelectorSwitch:
					case ControlTypes.SelectorSwitchReturn:
						{
							// Only button-type controls count toward column sizing, so a
							// fader-only section does not count.
							sectionsWithControls.Add(sectionNo);

							string iconPath = IconHelper.GetIconPath(
								log,
								control.Icon,
								configManager.CurrentHostConfig.ImageFolder,
								40,
								40);

							MenuItem menuItem = new()
							{
								Name = control.Name,
								Description = $"{control.Description} ",
								Icon = iconPath ?? extCtrlManager.DefaultIcon,
								TappedAction = async (m) =>
								{
									// Flow: a selector switch already at its position writes
									// nothing. Then an optional Yes/No confirmation runs, and
									// declining writes nothing. Finally the value is chosen by the
									// same rules as the knob button press.
									ExtCtrlControlData controlData = extCtrlManager.GetControlData(control.StatusControlId ?? control.ControlId);
									if (control.ControlType == ControlTypes.SelectorSwitch)
									{
										double? isPosition = controlData?.Position;
										double? shouldBePosition = control.SelectorValue;

										// Avoid setting a control if it is already in the correct state,
										// this can cause an infinite loop if the control value is read back and causes a state change event.
										if (isPosition == shouldBePosition)
										{
											log.LogDebug("Control {ControlId} is already in state {State}", control.ControlId, controlData?.Position);
											return;
										}
									}

									if (control.Confirm)
									{
										bool response = await menuFocusManager.DisplayConfirmYesNo(this, navigator, "Confirm", control.Description);
										if (!response)
										{
											return;
										}
									}

									string value = control.SelectorValue?.ToString() ?? extCtrlManager.TrueValue;
									if (controlData != null && control.ControlType == ControlTypes.LightningStrike)
									{
										// For lightning strikes, we want to toggle the value when tapped not just set true.
										value = controlData.Value == 0 ? extCtrlManager.TrueValue : extCtrlManager.FalseValue;
									}

									if (control.ControlType == ControlTypes.SelectorSwitch)
									{
										value = extCtrlManager.TrueValue;
									}

									extCtrlManager.SetValue(control.ControlId, value);
								}
							};
							// The initial color comes from whatever data the manager already holds
							// for the status id.
							menuItem.SetBackground(GetMenuItemBackground(control, extCtrlManager.GetControlData(control.StatusControlId ?? control.ControlId)));
							sectionMenuItems.Add(menuItem);
							allMenuItems.Add(menuItem);

							// Map control ID to menu item + control
							string stateControlId = control.StatusControlId ?? control.ControlId;
							// Keyed by the status id, so updates for the control that reports
							// state recolor this button.
							if (!string.IsNullOrEmpty(stateControlId))
							{
								if (!menuItemControlIdMapping.TryGetValue(stateControlId, out List<(MenuItem menuItem, Control control)> list))
								{
									list = [];
									menuItemControlIdMapping.Add(stateControlId, list);
								}

								list.Add((menuItem, control));
							}
						}
						break;
					case ControlTypes.Fader:
						if (faderViewModel != null)
						{
							// UnmuteOnLevelChange defaults to true when the setting is unset.
							faderViewModel
								.AddLevelControl(control.ControlId, control.Name, control.SwitchTimeoutSeconds, control.Color, control.LevelMuteControlId, control.UnmuteOnLevelChange ?? true);
						}
						break;

					default:
						// Other control types are logged and skipped, with no item created.
						log.LogWarning("Unsupported control type: {ControlType}", control.ControlType);
						break;
				}
			}

			if (sectionButtonItems != null)
			{
				// Fills the section's buttons column with its collected items, in control order.
				sectionButtonItems.ReplaceWith(sectionMenuItems);
			}
		}

		// Size the columns based on the number of sections with controls
		double columnWidth = 300d;
		// For example, three sections with button controls give 230-wide items, while two give
		// 300.
		if (sectionsWithControls.Count >= 3)
		{
			columnWidth = 230d;
		}

		foreach (MenuItem menuItem in allMenuItems)
		{
			menuItem.Width = columnWidth;
		}

		// Columns are published in one replace after every section is built.
		ColumnItems.ReplaceWith(columnItems);

		// Do last so trigger controls are reflecting state
		foreach (var menuItem in allMenuItems)
		{
			menuItem.Refresh();
		}
	}

	/// <summary>
	/// Rotary turns only adjust the fader; with no fader on the page they are ignored.
	/// </summary>
	public void TurnCCW()
	{
		faderViewModel?.TurnCCW();
	}

	public void TurnCW()
	{
		faderViewModel?.TurnCW();
	}
}

/*
 * A small-screen menu page that resolves a logger and a menu focus manager from the app's service
 * host. It offers its back button and list container as focusable items and scrolls a requested
 * item into view without animation. Tap, right-tap and hold gestures on cards walk up to the
 * enclosing ListViewItem and pass it to the focus manager: a tap counts as focusing the item,
 * while a right-tap or the start of a hold counts as holding it.
 */
using System.Collections.Generic;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.UnoHost.Extensions;
using JalneTec.RalriTia.ViewModels;

using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using System.Collections;

using Microsoft.Extensions.DependencyInjection;

using Uno.Extensions.Navigation;
using Uno.Toolkit.UI;


namespace JalneTec.RalriTia.Views;

public sealed partial class MenuPageSmall : Page, IFocusableItemsProvider, ICanSetFocus, IForceBindingsUpdate
{
    private readonly ILogger log;
    private readonly IMenuFocusManager menuFocusManager;

    /// <summary>
    /// The as-cast yields null while DataContext is unset or holds another type, so callers must
    /// check for null.
    /// </summary>
    public MenuSmallViewModel ViewModel => DataContext as MenuSmallViewModel;

    public MenuPageSmall()
    {
        // Creating ILogger
        log = App.Host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<MenuPageSmall>();
        InitializeComponent();
        
        // Getting MenuFocusManager for this page
        menuFocusManager = App.Host.Services.GetRequiredService<IMenuFocusManager>();
        
        // Apply scrollbar tweak
        ScrollbarTweak.Tweak(this, ListContainer);
    }

    #region IFocusableItemsProvider / ICanSetFocus implementation
    /// <summary>
    /// All items that can be focused on this page
    /// </summary>
    public IEnumerable<DependencyObject> FocusableItems => new List<DependencyObject>()
    {
        Footer.BackButton,
        ListContainer
    };

    /// <summary>
    /// Sets focus on an item
    /// </summary>
    public void SetFocus(DependencyObject item)
    {
        (item as UIElement)?.StartBringIntoView(new() { AnimationDesired = false });
    }
    #endregion

    #region Item Focus Handler
    /// <summary>
    /// Handles focusing an item when it is tapped
    /// </summary>
    private void Card_Tapped(object sender, RoutedEventArgs e)
    {
        if (sender is Card card)
            log.LogTrace("Tap on card {CardHeader}", card.HeaderContent);

        // When the sender has no ListViewItem ancestor, nothing is forwarded to the focus manager.
        if ((sender as DependencyObject).FindParent<ListViewItem>() is { } item)
            menuFocusManager.FocusItemTapped(item);
    }

    /// <summary>
    /// A mouse right-tap takes the same held path as a touch hold.
    /// </summary>
    private void Card_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if ((sender as DependencyObject).FindParent<ListViewItem>() is { } item)
            menuFocusManager.FocusItemHeld(item);
    }

    private void Card_Holding(object sender, HoldingRoutedEventArgs e)
    {
        // Holding fires for several states, and only Started is forwarded, so one press is handled
        // once.
        if (e.HoldingState == Microsoft.UI.Input.HoldingState.Started)
            if ((sender as DependencyObject).FindParent<ListViewItem>() is { } item)
                menuFocusManager.FocusItemHeld(item);
    }
    #endregion
}

/*
 * Code-behind for a menu page that binds its content root to a menu view model. It sends card
 * taps, right-taps and holds to an injected menu focus manager, and exposes the back button and
 * list container as focusable items. Each data context change restarts a stopwatch and sets a flag
 * so that the next arrange pass moves keyboard focus to the back button. A root-menu view model is
 * kept in a static field, and each new instance starts with it as its content's data context.
 */
using System.Diagnostics;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.UnoHost.Extensions;
using JalneTec.RalriTia.ViewModels;
using Microsoft.UI.Xaml.Input;
using Uno.Extensions.Navigation;
using Uno.Toolkit.UI;
using Windows.System;
using Windows.UI.Core;

namespace JalneTec.RalriTia.Views
{
    public sealed partial class MenuPage : PageBase, IFocusableItemsProvider, ICanSetFocus, IForceBindingsUpdate
    {
        private readonly ILogger log;
        private readonly IMenuFocusManager menuFocusManager;
        private bool initialFocusPending = true;

        public MenuPage()
        {
            log = App.Host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<MenuPage>();
            this.InitializeComponent();
            this.menuFocusManager = App.Host.Services.GetRequiredService<IMenuFocusManager>();

            (this.Content as UIElement).DataContext = InitialViewModel;
            log.LogDebug("MenuPage instance created");

            this.DataContextChanged += (s, e) =>
            {
                log.LogTrace("Data context assigned = {DC}, with id {InvocationId}",
                                                (this.Content as UIElement).DataContext?.GetType().Name,
                                                ((this.Content as UIElement).DataContext as BaseViewModel)?.InvokationId);

                // Only root menus are stored, so a submenu context never replaces the view model
                // that new pages start with. A null view model counts as not root.
                if (this.ViewModel?.IsRootMenu ?? false)
                {
                    InitialViewModel = this.ViewModel;
                }

                this.renderDuration.Restart();
                // Sets the flag again so that ArrangeOverride focuses the back button for this new
                // context.
                this.initialFocusPending = true;
            };

            // --- Tweak the Scrollbar
            ScrollbarTweak.Tweak(this, RepeaterScrollViewer);
            // ---
        }
        /// <summary>
        /// The back button is focused on the first arrange pass after each data context, not on
        /// later layout passes; the returned task is discarded and not awaited.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // NOTE: This ensures that the Return button gets initial focus, on both touch and non-touch platforms
            if (initialFocusPending)
            {
                initialFocusPending = false;
                _ = FocusManager.TryFocusAsync(Footer.BackButton, FocusState.Keyboard);
            }
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Static, so it is shared by every MenuPage instance. It starts as null, and the shown
        /// code sets it only when a root menu context arrives.
        /// </summary>
        public static MenuViewModel? InitialViewModel;
        /// <summary>
        /// Null when the content's data context is not a MenuViewModel.
        /// </summary>
        public MenuViewModel? ViewModel => (this.Content as UIElement).DataContext as MenuViewModel;

        private readonly Stopwatch renderDuration = new Stopwatch();

        /// <summary>
        /// A new list is built on each read: the back button first, then the list container.
        /// </summary>
        public IEnumerable<DependencyObject> FocusableItems => new List<DependencyObject>
        {
            Footer.BackButton,
            ListContainer
        };

        public void SetFocus(DependencyObject item)
        {
            // Items that are not UI elements are ignored.
            if (item is not UIElement uiElement)
            {
                return;
            }

            // Only scrolls the item into view, with no animation. It does not move focus.
            uiElement.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        }

        private void Card_Tapped(object sender, RoutedEventArgs e)
        {
            // Only Card senders are logged, but any DependencyObject sender is still forwarded
            // below.
            if (sender is Card card)
            {
                log.LogTrace("Tap on card {CardHeader}", card.HeaderContent);
            }

            if (sender is DependencyObject item)
            {
                this.menuFocusManager.FocusItemTapped(item);
            }
        }

        private void Card_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            if (sender is DependencyObject item)
            {
                this.menuFocusManager.FocusItemHeld(item);
            }
        }

        private void Card_Holding(object sender, HoldingRoutedEventArgs e)
        {
            // Holding fires for the start, completion and cancellation of a hold. Acting only on
            // Started gives one FocusItemHeld call per hold, the same as a right-tap.
            if (e.HoldingState != Microsoft.UI.Input.HoldingState.Started)
            {
                return;
            }

            if (sender is DependencyObject item)
            {
                this.menuFocusManager.FocusItemHeld(item);
            }
        }

        ValueTask IForceBindingsUpdate.ForceBindingsUpdateAsync()
        {
            // Bindings.Update refreshes the compiled bindings synchronously, so an already
            // completed task is returned.
            if (Bindings is not null)
            {
                Bindings.Update();
            }

            return ValueTask.CompletedTask;
        }
    }
}

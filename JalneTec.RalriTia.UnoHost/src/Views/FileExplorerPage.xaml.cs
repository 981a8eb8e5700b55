/*
 * Code-behind for a page that plugs into the menu focus system. It offers the footer back button
 * and the list container as focusable items, passes taps on list items to the focus manager, and
 * scrolls the repeater's scroll viewer when focus moves. A long selector press becomes a click on
 * the back button, while a short press does nothing. Services come from the app host in the
 * constructor.
 */
#nullable disable
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using JalneTec.RalriTia.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Reactive.Concurrency;
using JalneTec.RalriTia.Extensions;
using Microsoft.UI.Xaml;

namespace JalneTec.RalriTia.Views
{
    public sealed partial class FileExplorerPage : global::Microsoft.UI.Xaml.Controls.Page, IFocusableItemsProvider, ICanSetFocus, IItemSelector
    {
        /// <summary>
        /// The logger is created under the category "HomePage", so this page's log entries appear
        /// under that name.
        /// </summary>
        private readonly ILogger log;
        private readonly IMenuFocusManager menuFocusManager;
        private readonly IScheduler scheduler;

        #region public IEnumerable<DependencyObject> FocusableItems { get; }
        /// <summary>
        /// Provides the Focusable items
        /// </summary>
        public IEnumerable<DependencyObject> FocusableItems =>
            new List<DependencyObject>()
            {
                Footer.BackButton,
                ListContainer
            };
        #endregion

        #region public Task SelectorPressedShort(DependencyObject focusItem)
        /// <summary>
        /// Completes at once without acting, so a short press on this page has no effect.
        /// </summary>
        public Task SelectorPressedShort(DependencyObject focusItem)
        {
            return Task.CompletedTask;
        }
        #endregion

        #region public Task SelectorPressedLong(DependencyObject focusItem)
        public Task SelectorPressedLong(DependencyObject focusItem)
        {
            // Ignores which item had focus and always clicks the footer back button.
            this.menuFocusManager.ClickButton(Footer.BackButton);
            return Task.CompletedTask;
        }
        #endregion

        public FileExplorerPage()
        {
            // Must run first, because the named controls (Footer, ListContainer,
            // RepeaterScrollViewer) are only set up by InitializeComponent.
            this.InitializeComponent();

            this.log = App.Host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("HomePage");

            this.menuFocusManager = App.Host.Services.GetRequiredService<IMenuFocusManager>();

            this.scheduler = App.Host.Services.GetRequiredService<IScheduler>();

            // Passes RepeaterScrollViewer to the shared scrollbar helper, so this must come after
            // InitializeComponent.
            JalneTec.RalriTia.UnoHost.Extensions.ScrollbarTweak.Tweak(this, RepeaterScrollViewer);
        }

        #region private void Item_Tapped(object sender, TappedRoutedEventArgs e)
        /// <summary>
        /// Provide an indivual highlighting
        /// Is called from the item templates
        /// </summary>
        private void Item_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // the sender is a ContentControl if a direct child borders the background of the grid
            if (sender is not ContentControl && sender is DependencyObject)
            {
                // The tap may come from an inner element or the template's grid, so this looks for
                // a ContentControl below it first, then above it; if none is found, sender stays
                // as it was.
                var contentControl = (sender as DependencyObject).FindChild<ContentControl>();
                if (contentControl != null)
                    sender = contentControl;
                else
                {
                    contentControl = (sender as DependencyObject).FindParent<ContentControl>();
                    if (contentControl != null)
                        sender = contentControl;
                }
            }

            log.LogDebug("Item tapped: {Type}", sender.GetType().Name);

            // Senders that are not UIElements are logged but never passed on to the focus manager.
            if (sender is UIElement senderUIElement)
                menuFocusManager.FocusItemTapped(senderUIElement);
        }
        #endregion

        #region public void SetFocus(DependencyObject item)
        /// <summary>
        /// Set focus on a elemnent and a possible scrollviewer to the element
        /// </summary>
        public void SetFocus(DependencyObject item)
        {
            // For the "ReturnButton", the view first jumps to vertical offset 0 so the list is
            // back at its first item.
            if (item is Button button &&
                button.Name == "ReturnButton")
            {
                // Return to the first Item
                RepeaterScrollViewer.ChangeView(null, 0, null);
            }
            if (item is UIElement uiElement)
            {
                // An alignment ratio of .5 places the element in the vertical middle of the
                // viewport, with no animation.
                uiElement.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false,
                    VerticalAlignmentRatio = .5
                });
            }
        }
        #endregion
    }
}

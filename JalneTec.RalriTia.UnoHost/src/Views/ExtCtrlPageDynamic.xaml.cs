/*
 * A page whose title opens a flyout listing the view model's pages, but only when there is more
 * than one. The flyout's items are filled from the view model's Pages each time the DataContext
 * becomes an ExtCtrlViewModel, and again whenever that view model raises a change for Pages. The
 * logger and menu focus manager come from the app host's services.
 */
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using JalneTec.RalriTia.Services;
using Uno.Extensions;

namespace JalneTec.RalriTia.Views
{
    public sealed partial class ExtCtrlPageDynamic : Page, IFocusableItemsProvider
    {
        private readonly ILogger log;
        private readonly IMenuFocusManager menuFocusManager;

        /// <summary>
        /// Null when the DataContext is not an ExtCtrlViewModel.
        /// </summary>
        public ViewModels.ExtCtrlViewModel ViewModel => DataContext as ViewModels.ExtCtrlViewModel;

        public ExtCtrlPageDynamic()
        {
            this.log = App.Host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger<ExtCtrlPageDynamic>();

            this.InitializeComponent();

            this.menuFocusManager = App.Host.Services.GetRequiredService<IMenuFocusManager>();

            // Runs on every DataContext change and adds a handler to each new view model; earlier
            // view models keep their handlers, which leave the flyout alone once their view model
            // is no longer the page's data context.
            this.DataContextChanged += (s, e) =>
            {
                if (e.NewValue is ViewModels.ExtCtrlViewModel viewModel)
                {
                    this.TitleFlyout.Items.ReplaceWith(viewModel.Pages);

                    viewModel.PropertyChanged += (c, m) =>
                    {
                        // Other property names are ignored, as are events from view models that
                        // are no longer the DataContext.
                        if (m.PropertyName == nameof(ViewModels.ExtCtrlViewModel.Pages) && DataContext == viewModel)
                        {
                            // Closes an open flyout before its items are swapped for the new list.
                            this.TitleFlyout.Hide();
                            this.TitleFlyout.Items.ReplaceWith(viewModel.Pages);
                        }
                    };
                }
            };
        }

        // --- Implementación de IFocusableItemsProvider ---
        public IEnumerable<DependencyObject> FocusableItems
        {
            get
            {
                // Returns a new empty list on every read, so this page offers no focusable items.
                return new List<DependencyObject>();
            }
        }

        private void Title_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // With zero or one page a tap does nothing; with two or more the flyout opens anchored
            // to the title label.
            if (ViewModel.Pages.Count > 1)
            {
                this.TitleFlyout.ShowAt(this.TitleLabel);
            }
        }
    }

}

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Views
{
    public sealed partial class ExtCtrlButtonsControl : Microsoft.UI.Xaml.Controls.UserControl
    {
        private readonly ILogger log;
        private readonly IMenuFocusManager menuFocusManager;

        public ExtCtrlButtonsControl()
        {
            // Both services come from the static App.Host container, which must be built before
            // this control is created; GetRequiredService throws if a service is not registered.
            log = App.Host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<ExtCtrlButtonsControl>();
            this.InitializeComponent();
            menuFocusManager = App.Host.Services.GetRequiredService<IMenuFocusManager>();
        }

        private void Card_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Only taps whose sender is a Card are handled; taps from any other sender are
            // ignored.
            if (sender is Uno.Toolkit.UI.Card c)
            {
                log.LogTrace("Tap on card {CardHeader}", c.HeaderContent);
                // Passes the tapped card itself to the shared focus manager.
                menuFocusManager.FocusItemTapped(c);
            }
        }
    }
}

using Microsoft.Extensions.DependencyInjection;

namespace JalneTec.RalriTia.Views
{
    public sealed partial class ExtCtrlButtonsControl : Microsoft.UI.Xaml.Controls.UserControl
    {
        private readonly Microsoft.Extensions.Logging.ILogger log;
        private readonly JalneTec.RalriTia.Services.IMenuFocusManager menuFocusManager;

        /// <summary>
        /// Resolves its logger and focus manager from App.Host; GetRequiredService throws if either
        /// is not registered, so construction fails.
        /// </summary>
        public ExtCtrlButtonsControl()
        {
            log = Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<ExtCtrlButtonsControl>(JalneTec.RalriTia.App.Host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());
            this.InitializeComponent(); menuFocusManager = JalneTec.RalriTia.App.Host.Services.GetRequiredService<JalneTec.RalriTia.Services.IMenuFocusManager>();
        }

        private void Card_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Only taps from a templated Card are logged and forwarded; any other sender is
            // ignored.
            if (sender is Uno.Toolkit.UI.Card c)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogTrace(log, "Tap on card {CardHeader}", c.HeaderContent);
                menuFocusManager.FocusItemTapped(c);
            }
        }
    }
}

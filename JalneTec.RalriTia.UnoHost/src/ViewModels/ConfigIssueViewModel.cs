/*
 * Builds a screen listing the configuration issues held by the config manager, with a flag for
 * serious issues and a command that opens the same list in a browser. The issue list and the flag
 * are read once in the constructor. A long selector press runs the back command, and a short press
 * is ignored.
 */
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class ConfigIssueViewModel : BaseViewModel, IItemSelector
{
    #region Constructors
    private readonly IWebServerInfo webServerInfo;

    public ConfigIssueViewModel(
        ILogger<ConfigIssueViewModel> logger,
        IScheduler scheduler,
        IIoManager ioManager,
        IMyNavigator navigator,
        IConfigManager configManager,
        PortOperationManager portOperationManager,
        ISessionManager sessionManager,
        IStorageManager storageManager,
        IMenuManager menuManager,
        IOutputManager outputManager,
        IMenuFocusManager menuFocusManager,
        IWebServerInfo webServerInfo) : base(
                    logger, 
                    scheduler, 
                    ioManager, 
                    configManager, 
                    portOperationManager, 
                    sessionManager, 
                    storageManager, 
                    menuFocusManager, 
                    menuManager, 
                    outputManager,
                    navigator)
    {
        this.webServerInfo = webServerInfo;
        // Goes back to the previous page, or to the home page when there is nothing to go back to.
        BackCommand = new AsyncRelayCommand(() =>
        {
            return this.navigator.NavigateBackOrHomeAsync(this);
        });

        // This is a one-time snapshot wrapped in ConfigIssueModel items, so issues added to the
        // config manager later are not shown until a new view model is created.
        ConfigIssues = this.configManager.ConfigIssues.Select(x => new ConfigIssueModel(x)).ToList();

        // This is exposed directly as a Visibility value so the view can bind to it without a
        // converter.
        HasSeriousIssues = this.configManager.HasSeriousConfigIssues ? Visibility.Visible : Visibility.Collapsed;

        OpenWebUIDetailsCommand = new RelayCommand(OpenWebUIDetails);

        log.LogInformation("ConfigIssueViewModel created");
    }
    #endregion

    public string SubTitle { get; set; }
    /// <summary>
    /// This is computed on each read and raises no change notification of its own, so it only
    /// reflects SubTitle as it was when the binding last read it.
    /// </summary>
    public Visibility SubTitleVisibility { get { return string.IsNullOrEmpty(SubTitle) ? Visibility.Collapsed : Visibility.Visible; } }

    public IList<ConfigIssueModel> ConfigIssues { get; private set; }

    public Visibility HasSeriousIssues { get; private set; }

    public ICommand OpenWebUIDetailsCommand { get; private set; }
    private void OpenWebUIDetails()
    {
        BaseIoManager.OpenBrowser($"http://localhost:{webServerInfo.HttpPort}/configissues");
    }

    public Task SelectorPressedShort(DependencyObject focusItem)
    {
        return Task.CompletedTask;
    }

    public Task SelectorPressedLong(DependencyObject focusItem)
    {
        // A long press acts as the back button.
        BackCommand.Execute(null);
        return Task.CompletedTask;
    }
}

using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.UnoHost;
using JalneTec.RalriTia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

// The front panel on the console, doing the Uno host's part: the program's host with the panel, the first page
// (the settings menu) opened through the navigator, each page printed, and the knob, the taps and the dialogs
// taken from the console.
var app = WebStartup.Build(args, services => services.AddFrontPanel());
app.UseFrontPanel();
await app.StartAsync();

var navigator = (PanelNavigator)app.Services.GetRequiredService<IMyNavigator>();
var focus = (MenuFocusManager)app.Services.GetRequiredService<IMenuFocusManager>();
var menus = app.Services.GetRequiredService<IMenuManager>();
navigator.Dialogs = Ask;
var settings = new SettingsListPopulator(() => menus.GetSettingsMenu(navigator));
await settings.Populate();
await navigator.NavigateViewModelAsync<SettingsViewModel>(app, data: settings);

Console.WriteLine("Knob: + / - turn, p press, l long press. Taps: k+ / k- the focused row's + / - key, b Back. q quits.");
string? command = "";
while (navigator.CurrentPage is { } page && command is not ("q" or null))
{
    Show(page);
    switch (command = Console.ReadLine()?.Trim())
    {
        case "+": Turn(1); break;
        case "-": Turn(-1); break;
        case "p": await PressAsync(false); break;
        case "l": await PressAsync(true); break;
        case "k+": await (Focused()?.StepAsync("+") ?? Task.CompletedTask); break;
        case "k-": await (Focused()?.StepAsync("-") ?? Task.CompletedTask); break;
        case "b" when page is BaseViewModel { BackCommand: IAsyncRelayCommand back }: await back.ExecuteAsync(null); break;
    }
}

await app.StopAsync();

SettingItem? Focused() => (focus.FocusedItem as FrameworkElement)?.DataContext as SettingItem;

List<SettingItem> Rows(SettingsViewModel list) => [.. list.SettingItems.Where(i => !i.IsHeader && i.Visibility == Visibility.Visible)];

// Pages that take the knob get it; on a settings list it moves the focus along the rows, as the page would
void Turn(int steps)
{
    focus.Turn(steps);
    if (navigator.CurrentPage is SettingsViewModel list && Rows(list) is { Count: > 0 } rows)
        focus.FocusedItem = new FrameworkElement { DataContext = rows[Math.Clamp(rows.IndexOf(Focused()!) + steps, 0, rows.Count - 1)] };
}

// Pages that take the presses get them; a press on a focused settings row taps it
async Task PressAsync(bool longPress)
{
    await focus.PressAsync(longPress);
    if (!longPress && Focused() is { } row)
        await row.TapAsync();
}

void Show(object page)
{
    if (page is not SettingsViewModel list)
    {
        Console.WriteLine($"== {page.GetType().Name} ==");
        return;
    }

    Console.WriteLine($"== {list.Title} ==");
    foreach (var item in list.SettingItems.Where(i => i.Visibility == Visibility.Visible))
        Console.WriteLine(item.IsHeader ? $"  [{item.Title}]" : $"{(item == Focused() ? ">" : " ")}   {item.Title}{(item.ValueText is { } value ? ": " + value : "")}");
    if (list.SettingItems.Count == 0)
        Console.WriteLine("  (no rows: the sections follow the logged-on user's permissions)");
}

// A dialog's answer; null (an empty line) cancels it
object? Ask(string route, object? data)
{
    string? Read(string prompt)
    {
        Console.Write($"{route}: {prompt}> ");
        return Console.ReadLine()?.Trim() is { Length: > 0 } line ? line : null;
    }

    return data switch
    {
        (string title, string text) when route == "Dialog" => Read($"{title}: {text} (Enter)"),
        (string title, string text) => Read($"{title}: {text} (y/n)") is { } yes ? yes == "y" : null,
        List<InputOption> options => int.TryParse(Read(string.Join(", ", options.Select((o, i) => $"{i} {o.Text}"))), out var i) && i >= 0 && i < options.Count ? options[i].Value : null,
        InputTextModel text => Read($"{text.Title} (now {text.InitialValue})"),
        InputIntegerModel number => int.TryParse(Read($"{number.Title} {number.MinValue}..{number.MaxValue} (now {number.InitialValue})"), out var n) ? n : null,
        InputDecimalModel number => double.TryParse(Read($"{number.Title} {number.MinValue}..{number.MaxValue} {number.Units} (now {number.InitialValue})"), CultureInfo.InvariantCulture, out var d) ? d : null,
        DateOnly date => DateOnly.TryParse(Read($"yyyy-mm-dd (now {date:yyyy-MM-dd})"), CultureInfo.InvariantCulture, out var newDate) ? newDate : null,
        TimeOnly time => TimeOnly.TryParse(Read($"hh:mm (now {time:HH:mm})"), CultureInfo.InvariantCulture, out var newTime) ? newTime : null,
        _ => Read($"{data} (Enter)"),
    };
}

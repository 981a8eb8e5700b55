/*
 * Builds settings rows from delegates: each row keeps private functions that read its text, decide
 * its visibility, handle a tap and handle a step, and the factory methods fill these in. A value
 * row reads through a getter, and on a tap it either flips a bool or opens an input dialog through
 * the navigator, chosen by the value's type. It then checks the result against length, digit and
 * range limits, converts it and passes it to the setter. After each change the row raises change
 * notices for its own text and visibility, awaits the optional save, and then calls
 * RefreshAllValues so that the owner can make other rows read their values again.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.RalriTia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// One row of a settings list: a header, a value edited through an input dialog, an action or a
/// read-only text. A tap on the row edits or runs it.
/// </summary>
public class SettingItem : ObservableObject
{
    /// <summary>
    /// Evaluated on every read of ValueText and never cached, so RefreshValue only has to raise
    /// change notices.
    /// </summary>
    private Func<string?>? getText;
    private Func<bool>? isVisible;
    private Func<Task>? tapped;
    private Func<string, Task>? step;

    public string Title { get; private init; } = string.Empty;

    public bool IsHeader { get; private init; }

    public Symbol? Icon { get; private init; }

    public string? HintText { get; private init; }

    public string? ValueText => getText?.Invoke();

    /// <summary>
    /// Only an explicit false hides the row; with no delegate the row stays visible.
    /// </summary>
    public Visibility Visibility => isVisible?.Invoke() is false ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Items whose value changes by itself are read again every 100 ms.
    /// </summary>
    public bool AutoUpdate { get; private init; }

    /// <summary>
    /// Set by the owner of the row; it runs last in every change, after the save.
    /// </summary>
    public Action? RefreshAllValues { get; set; }

    public void RefreshValue()
    {
        OnPropertyChanged(nameof(ValueText));
        OnPropertyChanged(nameof(Visibility));
    }

    /// <summary>
    /// Rows with no tap handler, such as headers and read-only texts, return a completed task.
    /// </summary>
    public Task TapAsync() => tapped?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// The row's "-" and "+" buttons, on items that have them.
    /// </summary>
    public Task StepAsync(string direction) => step?.Invoke(direction) ?? Task.CompletedTask;

    public static SettingItem CreateHeader(string title) => new() { Title = title, IsHeader = true };

    /// <summary>
    /// The value is captured once here, so every read, including the 100 ms re-reads, returns that
    /// same string.
    /// </summary>
    public static SettingItem CreateReadonlyText(string title, string? value, Func<bool>? visible = null) =>
        new() { Title = title, getText = () => value, isVisible = visible, AutoUpdate = true };

    /// <summary>
    /// The action always receives null as its argument.
    /// </summary>
    public static SettingItem CreateAction(INavigator navigator, string title, Func<object?, Task> action, Symbol? icon = null) =>
        new() { Title = title, Icon = icon, tapped = () => action(null) };

    public static SettingItem CreateConfirmAction(IMenuFocusManager menuFocusManager, INavigator navigator, string title, Func<object?, SettingItem, Task> action, Symbol? actionIcon = null)
    {
        // Starts as null so that the tap lambda can refer to the item itself; it is assigned
        // before any tap can run.
        SettingItem item = null!;
        item = new()
        {
            Title = title,
            Icon = actionIcon,
            tapped = async () =>
            {
                // The action runs only on a yes; a no changes nothing.
                if (await menuFocusManager.DisplayConfirmYesNo(item, navigator, title, $"{title}?"))
                    await action(null, item);
            },
        };
        return item;
    }

    /// <summary>
    /// A setting bound to a property of source; setterAsync runs after each change (to save it).
    /// </summary>
    public static SettingItem Create<T, TValue>(INavigator navigator, string title, T source, Expression<Func<T, TValue>> property, Func<Task>? setterAsync = null,
        InputTextModel.KeyboardTypes? keyboardType = null, int minimumLength = 1, int? maximumDigits = null, int? minimum = null, int? maximum = null,
        IEnumerable<InputOption>? options = null, Func<TValue, string?, string>? stringFormat = null, string? hintText = null, Action<object?, object?>? setterCommandAction = null)
    {
        var getter = property.Compile();
        // The body must be a plain property access such as x => x.Name; any other body, or a field
        // access, makes one of the casts throw InvalidCastException.
        var propertyInfo = (PropertyInfo)((MemberExpression)property.Body).Member;
        return Create(navigator, title, () => getter(source), v => propertyInfo.SetValue(source, v), setterAsync,
            keyboardType, minimumLength, maximumDigits, minimum, maximum, options, stringFormat, hintText, setterCommandAction);
    }

    public static SettingItem Create<TValue>(INavigator navigator, string title, Func<TValue> getter, Action<TValue> setter, Func<Task>? setterAsync = null,
        InputTextModel.KeyboardTypes? keyboardType = null, int minimumLength = 1, int? maximumDigits = null, int? minimum = null, int? maximum = null,
        IEnumerable<InputOption>? options = null, Func<TValue, string?, string>? stringFormat = null, string? hintText = null, Action<object?, object?>? setterCommandAction = null)
    {
        // Unwrapping means an int? gets the integer dialog and a nullable enum gets its list of
        // options.
        var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        // An enum with no options given gets one option per enum value, labelled with its name;
        // any other type without options leaves the list null and uses a typed dialog.
        var optionList = (options ?? (type.IsEnum ? Enum.GetValues(type).Cast<object>().Select(v => new InputOption(v, v.ToString()!)) : null))?.ToList();

        SettingItem item = null!;
        // Refreshes this row first, then awaits the save, then lets the owner refresh all rows.
        async Task Changed()
        {
            item.RefreshValue();
            if (setterAsync != null)
                await setterAsync();
            item.RefreshAllValues?.Invoke();
        }

        item = new()
        {
            Title = title,
            HintText = hintText,
            getText = () =>
            {
                var value = getter();
                // Shows the matching option's Text, or the value's ToString when no option
                // matches; stringFormat receives both the raw value and this text.
                var text = optionList?.FirstOrDefault(o => Equals(o.Value, value))?.Text ?? value?.ToString();
                return stringFormat != null ? stringFormat(value, text) : text;
            },
            tapped = async () =>
            {
                object? result;
                if (type == typeof(bool))
                {
                    // A bool row toggles on a tap and opens no dialog.
                    result = !(bool)(object)getter()!;
                }
                else
                {
                    // Options win over type; after string, DateOnly and TimeOnly, every other type
                    // goes to the integer dialog through Convert.ToInt32, with the bounds
                    // defaulting to 0 and int.MaxValue.
                    var (route, model) = optionList != null ? ("InputOption", optionList)
                        : type == typeof(string) ? ("InputText", new InputTextModel { Title = title, InitialValue = getter() as string, KeyboardType = keyboardType, HintText = hintText })
                        : type == typeof(DateOnly) ? ("InputDate", getter())
                        : type == typeof(TimeOnly) ? ("InputTime", getter())
                        : ("InputInteger", (object?)new InputIntegerModel { Title = hintText ?? title, InitialValue = Convert.ToInt32(getter()), MinValue = minimum ?? 0, MaxValue = maximum ?? int.MaxValue });
                    // A dismissed dialog yields no result, and the tap ends with the value
                    // unchanged.
                    if (!(await navigator.NavigateRouteForResultAsync<object>(item, route, "!", model).AsResult()).IsSome(out result))
                        return;

                    // The dialog refuses what the setting does not accept
                    if (result is string s && (s.Length < minimumLength || maximumDigits != null && (s.Length > maximumDigits || !s.All(char.IsDigit))))
                        return;
                    // A comparison with a null bound is false, so an unset bound rejects nothing;
                    // with a minimum of 1 and a maximum of 10, the values 0 and 11 are refused.
                    if (result is int i && (i < minimum || i > maximum))
                        return;
                }

                // A result already of the target type passes through unchanged; any other result,
                // such as an int for a long setting, goes through Convert.ChangeType with the
                // invariant culture.
                setter((TValue)(result == null || type.IsInstanceOfType(result) ? result : Convert.ChangeType(result, type, CultureInfo.InvariantCulture))!);
                await Changed();
            },
            step = setterCommandAction == null ? null : async direction =>
            {
                // The action gets the row and the direction string and must change the value
                // itself; Changed then refreshes the rows and saves.
                setterCommandAction(item, direction);
                await Changed();
            },
        };
        return item;
    }
}

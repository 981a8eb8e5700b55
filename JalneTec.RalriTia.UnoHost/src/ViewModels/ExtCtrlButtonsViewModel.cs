/*
 * Holds the title and the menu items of one button section. The list starts empty and, because its
 * setter is private, callers fill it through the reference returned by the getter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using System.Collections.Generic;
using System.Timers;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class ExtCtrlButtonsViewModel : ObservableObject
{
    #region Constructors

    public ExtCtrlButtonsViewModel()
    {
    }
    #endregion

    public string SectionTitle { get; set; }

    public List<MenuItem> MenuItems { get; private set; } = new List<MenuItem>();
}

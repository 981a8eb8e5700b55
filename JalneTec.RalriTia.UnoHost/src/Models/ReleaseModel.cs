/*
 * A display model for one release, filled member by member from a Release business object or left
 * empty by the parameterless constructor. Two read-only properties turn its data into view-ready
 * values: a visibility from IsCurrent and a culture-formatted date.
 */
using System;
using System.Globalization;
using JalneTec.RalriTia.BusinessObject;
using Microsoft.UI.Xaml;
using Windows.UI;

namespace JalneTec.RalriTia.Models;

public class ReleaseModel
{
    public long Id { get; set; }

    public string Commit { get; set; }

    public DateTime? ReleaseDate { get; set; }

    public string KnownIssues { get; set; }

    public string ReleaseNotes { get; set; }

    public string Channel { get; set; }

    public string Version { get; set; }

    public bool IsCurrent { get; set; }

    public Visibility IsCurrentVisibility
    {
        get
        {
            return IsCurrent ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public string ReleaseDateString
    {
        get
        {
            // "d" is the short date pattern. A null ReleaseDate gives a null string, and a null
            // default UI culture falls back to the current culture's formatting.
            return ReleaseDate?.ToString("d", CultureInfo.DefaultThreadCurrentUICulture);
        }
    }

    public ReleaseModel()
    {
    }

    /// <summary>
    /// The input must be non-null. Values are copied once, so later changes to the Release are not
    /// reflected here.
    /// </summary>
    public ReleaseModel(Release input)
    {
        Id = input.Id;
        Channel = input.Channel;
        Commit = input.Commit;
        ReleaseDate = input.ReleaseDate;
        KnownIssues = input.KnownIssues;
        ReleaseNotes = input.ReleaseNotes;
        Version = input.Version;
        IsCurrent = input.IsCurrent;
    }
}

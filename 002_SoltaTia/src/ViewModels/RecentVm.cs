/*
 * Wraps a recent session record for display, turning its code, name, platform and last-used time
 * into ready-made text. The favorite flag is copied from the record once, at construction, into an
 * observable property.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SoltaTia.Core;

namespace SoltaTia.ViewModels;

public sealed partial class RecentVm : ObservableObject
{
    public RecentSession Model { get; }

    [ObservableProperty]
    private bool _favorite;

    public RecentVm(RecentSession m)
    {
        Model = m;
        // Seeds the backing field directly, so no change notification is raised at construction.
        _favorite = m.Favorite;
    }

    public string Code => Model.Code;
    public string CodeText => Log.Code(Model.Code);
    public string Name
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Model.Name)) return Model.Name;
            return CodeText;                               // ad yoksa koda düş
        }
    }
    public bool IsMac => Model.Platform == "macOS";
    public string PlatformText => Model.Platform ?? "Bilinmiyor";
    public string LastText
    {
        get
        {
            var ago = DateTime.Now - Model.LastAt;
            if (ago.TotalMinutes < 1) return "az önce";
            if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes} dk önce";
            // Truncates the elapsed time; for example, 90 minutes gives TotalHours 1.5 and so "1
            // sa önce".
            if (ago.TotalDays < 1) return $"{(int)ago.TotalHours} sa önce";
            if (ago.TotalDays < 30) return $"{(int)ago.TotalDays} gün önce";
            // At 30 or more days, shows the date instead of an age.
            return Model.LastAt.ToString("dd.MM.yyyy");
        }
    }
}

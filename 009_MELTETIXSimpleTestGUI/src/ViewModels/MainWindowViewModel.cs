/*
 * Drives the main window's navigation: a fixed list of menu entries, each naming a page view model
 * type, and a selected entry that is turned into a new page instance shown as CurrentPage. At
 * construction it starts a background version check that can put a badge on the settings entry,
 * and it may preselect the editor from a caller flag or a stored preference. OpenFile routes to
 * the editor and recreates it when it is already shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Field initializers run before the constructor body, so these entries already exist when the
    /// constructor searches them.
    /// </summary>
    public ObservableCollection<ListItemTemplate> ListItems { get; } = new ObservableCollection<ListItemTemplate>()
    {
        new ListItemTemplate(typeof(HomePageViewModel), "HomeRegular", "API client"),
        new ListItemTemplate(typeof(XsltTransformationViewModel), "ConvertRegular", "XSLT transformace"),
        new ListItemTemplate(typeof(PasswordHelperViewModel), "PasswordRegular", "Password Manager"),
        new ListItemTemplate(typeof(EditorPageViewModel), "TextEditRegular", "Editor"),
        new ListItemTemplate(typeof(SettingsPageViewModel), "SettingRegular", "Nastavení"){IsBadgeVisible = false},
        new ListItemTemplate(typeof(LoginPageViewModel), "PersonRegular", "Přihlášení"),
    };

    public Version LatestAppVersion { get; private set; } = new Version("0.0.0.0");

    public MainWindowViewModel(bool? OpenEditor)
    {
        // Not awaited; the constructor goes on while the version is fetched, and the badge appears
        // whenever the check finishes.
        CheckForUpdatesAsync();
        try
        {
            // A stored OpenEditorFirst whose text is "true" in any letter case forces the editor
            // on; it never turns off an editor request passed in. Any failure, including a missing
            // property on the dynamic value, is ignored and leaves the argument unchanged.
            var openFile = SoltaVo.Standard.SecureStorageHelper.TryLoad<dynamic>("AppOpen", out var appOpen);
            if (openFile)
            {
                if ((appOpen?.OpenEditorFirst.ToString() ?? "false").ToLower().Equals("true")) OpenEditor = true;
            }
        }
        catch (Exception)
        {
        }
        if (OpenEditor ?? false)
        {
            var item = ListItems.FirstOrDefault(i => i.ModelType == typeof(EditorPageViewModel));
            if (item != null)
            {
                // Assigning through the generated property runs OnSelectedListItemChanged, which
                // sets CurrentPage.
                SelectedListItem = item;
            }
        }

    }
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            LatestAppVersion = await LocalUtils.GetLatestVersionAsync();
            if (LatestAppVersion > CurrentAppVersion)
            {
                var item = ListItems.FirstOrDefault(i => i.ModelType == typeof(SettingsPageViewModel));
                if (item != null)
                {
                    item.IsBadgeVisible = true;
                }
            }

        }
        catch (Exception)
        {
        }
    }

    public Version CurrentAppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;

    [RelayCommand]
    private void TriggerPane()
    {
        IsPaneOpen = !IsPaneOpen;
    }

    public void OpenFile()
    {
        var target = ListItems.FirstOrDefault(i => i.ModelType == typeof(EditorPageViewModel));

        if (target == null)
            return;

        // Selecting the same entry again would raise no change, so when the editor is already
        // showing, a new instance is assigned directly to give a fresh editor.
        if (SelectedListItem == target && CurrentPage is EditorPageViewModel)
        {
            CurrentPage = Activator.CreateInstance(typeof(EditorPageViewModel)) as ViewModelBase;
            return;
        }

        SelectedListItem = target;
    }
    [ObservableProperty]
    private bool _isPaneOpen;

    [ObservableProperty]
    private ViewModelBase _currentPage = new HomePageViewModel();

    [ObservableProperty]
    private ListItemTemplate _selectedListItem;

    partial void OnSelectedListItemChanged(ListItemTemplate value)
    {
        if (value == null) return;

        ViewModelBase model;

        // Settings is the one page built with a reference back to this view model; the other pages
        // need a parameterless constructor. A null value or a type that is not a ViewModelBase
        // leaves CurrentPage unchanged.
        if (value.ModelType == typeof(SettingsPageViewModel))
        {
            model = new SettingsPageViewModel(this);
        }
        else
        {
            model = Activator.CreateInstance(value.ModelType) as ViewModelBase;
        }

        if (model != null)
        {
            CurrentPage = model;
        }
    }
}

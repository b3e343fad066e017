/*
 * Holds the entries in memory, loaded once from secure storage in the constructor. Each save or
 * delete writes the whole list back. Picking an entry in the name-sorted list fills the three text
 * boxes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

/// <summary>
/// Password manager: named entries (user and password) kept encrypted in the secure storage
/// under "Passwords".
/// </summary>
public partial class PasswordHelperView : UserControl
{
    public const string StorageKey = "Passwords";

    public class PasswordEntry
    {
        public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    private List<PasswordEntry> _entries = new();

    public PasswordHelperView()
    {
        InitializeComponent();
        // When TryLoad returns false, the list starts empty.
        if (SecureStorageHelper.TryLoad<List<PasswordEntry>>(StorageKey, out var stored))
            _entries = stored;
        Refresh();
    }

    private void Refresh()
    {
        // Each call hands the view a new sorted list rather than _entries itself, so the view
        // picks up every change.
        EntriesList.ItemsSource = _entries.OrderBy(e => e.Name).ToList();
    }

    private void EntriesList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EntriesList.SelectedItem is PasswordEntry entry)
        {
            EntryName.Text = entry.Name;
            EntryLogin.Text = entry.Login;
            EntryPassword.Text = entry.Password;
        }
    }

    /// <summary>Adds the entry, or replaces the one of the same name.</summary>
    private void SaveBtn_OnClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EntryName.Text))
            return;
        // Names match exactly and with case, so "Mail" and "mail" stay separate entries. Removing
        // first leaves at most one entry per name.
        _entries.RemoveAll(x => x.Name == EntryName.Text);
        _entries.Add(new PasswordEntry { Name = EntryName.Text, Login = EntryLogin.Text, Password = EntryPassword.Text });
        SecureStorageHelper.Save(StorageKey, _entries);
        Refresh();
    }

    private void DeleteBtn_OnClick(object sender, RoutedEventArgs e)
    {
        // The entry is chosen by the name in the text box, not by the list selection. An unknown
        // name removes nothing, but storage is still rewritten and the boxes cleared.
        _entries.RemoveAll(x => x.Name == EntryName.Text);
        SecureStorageHelper.Save(StorageKey, _entries);
        EntryName.Text = EntryLogin.Text = EntryPassword.Text = string.Empty;
        Refresh();
    }

    private async void CopyBtn_OnClick(object sender, RoutedEventArgs e)
    {
        await LocalUtils.PutDataToClipboardAsync(EntryPassword.Text);
    }
}

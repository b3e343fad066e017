/*
 * Backs a window that lists past API calls fetched from the server for a given id, with text
 * search, deletion and confirmation of a chosen entry. InitializeAsync loads the full list into
 * _allItems, and ApplyFilter rebuilds the bound FilteredItems from it after a load, a search
 * change or a deletion. Server errors and exceptions are shown in message boxes instead of being
 * thrown. Confirmation hands the selected item to OnConfirmed subscribers, either posted to the UI
 * thread by ConfirmCommand or raised directly by ConfirmSelectedItem.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.ViewModels
{
    public class HistoryCallsWindowModel : ReactiveObject
    {
        /// <summary>
        /// The view binds to this collection; ApplyFilter clears and refills it in place instead of
        /// replacing it, so the binding keeps the same instance.
        /// </summary>
        public ObservableCollection<HistoryCallItem> FilteredItems { get; } = new ObservableCollection<HistoryCallItem>();

        /// <summary>
        /// Unfiltered list from the last successful load, which ApplyFilter always filters from.
        /// </summary>
        private List<HistoryCallItem> _allItems = new List<HistoryCallItem>();
        private string _searchText;
        private HistoryCallItem _selectedItem;
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }
        public string SearchText
        {
            get => _searchText;
            set
            {
                this.RaiseAndSetIfChanged(ref _searchText, value);
                // Refilters on every change; the returned task is discarded, so an error box
                // raised by the filter is not awaited here.
                _ = ApplyFilter();
            }
        }

        public HistoryCallItem SelectedItem
        {
            get => _selectedItem;
            set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
        }

        public ReactiveCommand<HistoryCallItem, System.Reactive.Unit> DeleteCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ConfirmCommand { get; }

        public event Action<HistoryCallItem> OnConfirmed;

        public HistoryCallsWindowModel(string id)
        {
            // _allItems is still empty at this point, so nothing is listed yet.
            ApplyFilter().GetAwaiter().GetResult();
            // The posted action reads SelectedItem when it runs on the UI thread, not when the
            // command executes, so subscribers get the selection current at that moment.
            ConfirmCommand = ReactiveCommand.Create(() =>
            {
                if (SelectedItem != null)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        OnConfirmed?.Invoke(SelectedItem);
                    });
                }
            });
        }
        public async Task InitializeAsync(string id)
        {
            try
            {
                // GET call/history with the id in the query string; a non-empty "error" field
                // stops with a message box and leaves _allItems as it was.
                var response = await HttpApiClientHelper.SendRequestAsync($"call/history?id={id}", HttpMethod.Get, null);
                if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                {
                    await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(10)", ButtonEnum.Ok, Icon.Error);
                    return;
                }
                else if (!string.IsNullOrEmpty(response?["items"]?.ToString()))
                {
                    // The whole response text, not just the items field, is deserialized into
                    // HistoryCallData; a null result or null Items gives an empty list. If "items"
                    // is missing or empty, _allItems keeps its previous contents and is only
                    // refiltered.
                    var items = System.Text.Json.JsonSerializer.Deserialize<HistoryCallData>(response.ToString() ?? "");

                    _allItems = items?.Items ?? new List<HistoryCallItem>();
                }
                ApplyFilter();
            }
            catch (Exception ex)
            {
                await LocalUtils.MessageBox("Chyba", ex.ToString(), ButtonEnum.Ok, Icon.Error);
            }
        }
        private async Task ApplyFilter()
        {
            try
            {
                // Cleared first, so an exception during filtering leaves the list empty or partly
                // filled.
                FilteredItems.Clear();

                // With blank or whitespace search text every item passes, including those without
                // Url or Method. Otherwise an item passes only when SourceDirs, SourceBody or
                // ResultBody contains the text ignoring case and both Url and Method are
                // non-empty. For example, the search "abc" keeps an item whose ResultBody holds
                // "xABCx" and that has Url and Method set.
                var filtered =
               !string.IsNullOrWhiteSpace(SearchText)
               ? _allItems.Where(i =>
                   (i.SourceDirs.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    i.SourceBody.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    i.ResultBody.Contains(SearchText, StringComparison.OrdinalIgnoreCase)) &&
                   !string.IsNullOrEmpty(i.Url) &&
                   !string.IsNullOrEmpty(i.Method)
               )
               : _allItems;

                if (filtered != null && filtered.Count() > 0)
                {
                    foreach (var item in filtered)
                        FilteredItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                await LocalUtils.MessageBox("Chyba", ex.ToString(), ButtonEnum.Ok, Icon.Error);
                return;
            }
        }
        public async void DeleteItem(HistoryCallItem item)
        {
            // Sends a DELETE with the body {"id_call": IntId}; on an error reply the item stays in
            // both lists.
            string jsonObj = System.Text.Json.JsonSerializer.Serialize(new { id_call = item.IntId });
            var response = await HttpApiClientHelper.SendRequestAsync($"call/history/delete-call", HttpMethod.Delete, jsonObj);
            if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
            {
                await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(11)", ButtonEnum.Ok, Icon.Error);
                return;
            }
            // The item is removed from both lists, then the view is refiltered from _allItems so
            // FilteredItems matches the search again.
            FilteredItems.Remove(item);
            _allItems.Remove(item);
            ApplyFilter();
        }
        public async void DeleteAllItem(string id_call)
        {
            // Deletes all history for the given id via {"id": id_call}; on success both lists are
            // emptied locally without reloading from the server.
            string jsonObj = System.Text.Json.JsonSerializer.Serialize(new { id = id_call });
            var response = await HttpApiClientHelper.SendRequestAsync($"call/history/delete-all", HttpMethod.Delete, jsonObj);
            if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
            {
                await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(12)", ButtonEnum.Ok, Icon.Error);
                return;
            }

            FilteredItems.Clear();
            _allItems.Clear();
            ApplyFilter();
        }
        /// <summary>
        /// Synchronous counterpart of ConfirmCommand: raises OnConfirmed on the calling thread and
        /// does nothing when no item is selected.
        /// </summary>
        public void ConfirmSelectedItem()
        {
            if (SelectedItem != null)
                OnConfirmed?.Invoke(SelectedItem);
        }
    }
}

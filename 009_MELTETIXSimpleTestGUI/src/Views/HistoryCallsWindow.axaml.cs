/*
 * Lists the history of one call through HistoryCallsWindowModel, which loads it when the window
 * opens. A double tap confirms the selected record, and OnConfirmed then stores its IntId, calls
 * onSelected and closes the window. Delete removes only the selected record, and Delete all passes
 * the call id to remove every record of that call.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MELTETIX.SimpleTestGUI.ViewModels;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views
{
    /// <summary>
    /// History of one call: search, delete, and load a record. The chosen record is stored under
    /// "SelectedHistoryCallItem" for the page that opened the window, and handed to onSelected.
    /// </summary>
    public partial class HistoryCallsWindow : Window
    {
        private readonly HistoryCallsWindowModel _model;
        private readonly string _id;

        public HistoryCallsWindow() : this(_ => { }, "")
        {
        }

        public HistoryCallsWindow(Action<HistoryCallItem> onSelected, string id)
        {
            InitializeComponent();
            _id = id;
            _model = new HistoryCallsWindowModel(id);
            // The IntId is saved before the callback runs, so the opening page can already read
            // the stored record when onSelected is invoked.
            _model.OnConfirmed += item =>
            {
                SecureStorageHelper.Save("SelectedHistoryCallItem", new { item.IntId });
                onSelected?.Invoke(item);
                Close();
            };
            DataContext = _model;
            Opened += async (_, _) => await _model.InitializeAsync(_id);
        }

        private void HistoryList_OnDoubleTapped(object sender, TappedEventArgs e) => _model.ConfirmSelectedItem();

        private void DeleteBtn_OnClick(object sender, RoutedEventArgs e)
        {
            if (_model.SelectedItem != null)
                _model.DeleteItem(_model.SelectedItem);
        }

        private void DeleteAllBtn_OnClick(object sender, RoutedEventArgs e) => _model.DeleteAllItem(_id);

        private void CloseBtn_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}

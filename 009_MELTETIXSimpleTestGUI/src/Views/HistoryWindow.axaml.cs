/*
 * Shows the history of one call through HistoryCallsWindowModel, loaded when the window opens. A
 * double tap and the Open button both go through Open, which raises OpenRequested with the
 * selected record and then closes the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MELTETIX.SimpleTestGUI.ViewModels;

namespace MELTETIX.SimpleTestGUI.Views
{
    /// <summary>
    /// History of the selected call; opening a record hands it to OpenRequested and closes.
    /// </summary>
    public partial class HistoryWindow : Window
    {
        private readonly HistoryCallsWindowModel _model;

        public event EventHandler<HistoryCallItem> OpenRequested;

        public HistoryWindow() : this("")
        {
        }

        public HistoryWindow(string id)
        {
            InitializeComponent();
            _model = new HistoryCallsWindowModel(id);
            DataContext = _model;
            Opened += async (_, _) => await _model.InitializeAsync(id);
        }

        private void Open()
        {
            // With no selection, nothing is raised and the window stays open.
            if (_model.SelectedItem == null)
                return;
            // Handlers run before Close, so they get the record while the window is still open.
            OpenRequested?.Invoke(this, _model.SelectedItem);
            Close();
        }

        private void HistoryList_OnDoubleTapped(object sender, TappedEventArgs e) => Open();

        private void OpenBtn_OnClick(object sender, RoutedEventArgs e) => Open();

        private void CloseBtn_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}

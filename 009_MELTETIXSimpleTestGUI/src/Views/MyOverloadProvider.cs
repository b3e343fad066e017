/*
 * Adapts a list of header/content pairs to AvaloniaEdit's overload provider. SelectedIndex is the
 * only state that changes, and CurrentHeader and CurrentContent are read from the list at that
 * index. Because those two have no setters of their own, the SelectedIndex setter also raises
 * change notifications for them, so bound views refresh all three.
 */
using AvaloniaEdit.CodeCompletion;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MELTETIX.SimpleTestGUI.Views
{
    public class MyOverloadProvider : IOverloadProvider, INotifyPropertyChanged
    {
        private readonly IList<(string header, string content)> _items;
        private int _selectedIndex;

        public MyOverloadProvider(IList<(string header, string content)> items)
        {
            _items = items;
            // The index is set through the property, so notifications fire here too, before anyone
            // can have subscribed.
            SelectedIndex = 0;
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Nothing limits the value, so it must stay within 0 to Count-1 before
                // CurrentHeader or CurrentContent is read.
                _selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
                OnPropertyChanged(nameof(CurrentHeader));
                OnPropertyChanged(nameof(CurrentContent));
            }
        }

        public int Count => _items.Count;
        public string CurrentIndexText => null; // volitelné
        public object CurrentHeader => _items[SelectedIndex].header;
        public object CurrentContent => _items[SelectedIndex].content;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}

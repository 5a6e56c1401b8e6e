/*
 * NavigateTo shows the page before appending its key, so after a navigation the last history entry
 * is the page on screen. GoBack drops that entry and shows the one beneath it without a parameter.
 * Show sets the frame's source, then Parameter, then CurrentPageKey, whose setter raises
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace jalrobex.signing.tools.atrust.Model
{
    /// <summary>
    /// Navigates the main window's frame to the pages configured by key and keeps the history of
    /// keys that GoBack walks.
    /// </summary>
    public class FrameNavigationService : IFrameNavigationService
    {
        private readonly Dictionary<string, Uri> _pagesByKey = new Dictionary<string, Uri>();
        private readonly List<string> _history = new List<string>();
        private string _currentPageKey;

        public event PropertyChangedEventHandler PropertyChanged;

        public string CurrentPageKey
        {
            get { return _currentPageKey; }
            private set
            {
                _currentPageKey = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentPageKey)));
            }
        }

        public object Parameter { get; private set; }

        public bool CanGoBack
        {
            get { return _history.Count > 1; }
        }

        public void Configure(string key, Uri pageType)
        {
            _pagesByKey[key] = pageType;
        }

        public void NavigateTo(string pageKey)
        {
            NavigateTo(pageKey, null);
        }

        public void NavigateTo(string pageKey, object parameter)
        {
            Show(pageKey, parameter);
            _history.Add(pageKey);
        }

        public void GoBack()
        {
            if (CanGoBack)
            {
                _history.RemoveAt(_history.Count - 1);
                // With history [A, B, C], GoBack removes C and shows B with a null Parameter,
                // leaving [A, B]; with one key or none, CanGoBack is false and nothing happens.
                Show(_history.Last(), null);
            }
        }

        public void ResetHistory()
        {
            // Only the keys go; the page on screen, Parameter and CurrentPageKey stay, and
            // CanGoBack stays false until two more navigations.
            _history.Clear();
        }

        private void Show(string pageKey, object parameter)
        {
            ((MainWindow)Application.Current.MainWindow).MainFrame.Source = _pagesByKey[pageKey];
            Parameter = parameter;
            CurrentPageKey = pageKey;
        }
    }
}

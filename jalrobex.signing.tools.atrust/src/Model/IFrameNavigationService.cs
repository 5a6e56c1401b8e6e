/*
 * Extends the MVVM Light navigation service with a navigation parameter, a back-navigation check,
 * history reset and change notifications.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight.Views;

namespace jalrobex.signing.tools.atrust.Model
{
    public interface IFrameNavigationService : INavigationService, INotifyPropertyChanged
    {
        Object Parameter { get; }
        bool CanGoBack { get; }
        void ResetHistory();
    }
}

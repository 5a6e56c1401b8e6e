using GalaSoft.MvvmLight.CommandWpf;
using jalrobex.signing.tools.atrust.Model;

namespace jalrobex.signing.tools.atrust.ViewModel
{
    /// <summary>
    /// The logged-in account and its proved marks, set by AuthenticationViewModel; AccountView
    /// reaches the card and template pages through NavigateCommand with the page key.
    /// </summary>
    public class AccountViewModel : BaseViewModel
    {
        private AccountModel _accountModel;
        private string[] _accountMarks;
        private RelayCommand<string> _navigateCommand;

        public AccountViewModel(IFrameNavigationService navigationService) : base(navigationService)
        {
        }

        public AccountModel AccountModel
        {
            get { return _accountModel; }
            set { Set(ref _accountModel, value); }
        }

        public string[] AccountMarks
        {
            get { return _accountMarks; }
            set { Set(ref _accountMarks, value); }
        }

        public RelayCommand<string> NavigateCommand
        {
            get { return _navigateCommand ?? (_navigateCommand = new RelayCommand<string>(pageKey => _navigationService.NavigateTo(pageKey))); }
        }
    }
}

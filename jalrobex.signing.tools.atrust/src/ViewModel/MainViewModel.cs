/*
 * Acts as the root view model. It owns one authentication, one account and one atrust view model,
 * holds the current data service that those view models reach through BaseViewModel, and offers a
 * back command and the assembly version for display. The child view models are created in the
 * constructor and never replaced, so the AccountModel and marks written during login stay on this
 * same AccountViewModel.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using jalrobex.signing.tools.atrust.Model;
using System.Reflection;

namespace jalrobex.signing.tools.atrust.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public IDataService DataService { get { return _dataService; } }
        /// <summary>
        /// A plain method that raises no change notification; null means there is no service, as
        /// after logout or a failed login.
        /// </summary>
        public void SetDataService(IDataService dataService)
        {
            this._dataService = dataService;
        }
        public string Version
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
            }
        }

        private IFrameNavigationService _navigationService;
        private IDataService _dataService;

        private RelayCommand _goBackCommand;
        public RelayCommand GoBackCommand
        {
            get
            {
                // Enabled only while the navigation service reports CanGoBack.
                return _goBackCommand
                    ?? (_goBackCommand = new RelayCommand(
                                          () => _navigationService.GoBack(),
                                          () => _navigationService.CanGoBack));
            }
        }

        private readonly AuthenticationViewModel _authenticationViewModel;
        private readonly AccountViewModel _accountViewModel;
        private readonly atrustViewModel _atrustViewModel;

        public AuthenticationViewModel AuthenticationViewModel
        {
            get
            {
                return _authenticationViewModel;
            }
        }

        public AccountViewModel AccountViewModel
        {
            get
            {
                return _accountViewModel;
            }
        }

        public atrustViewModel atrustViewModel
        {
            get { return _atrustViewModel; }
        }

        /// <summary>
        /// All three children share the one navigation service passed in here.
        /// </summary>
        public MainViewModel(IFrameNavigationService navigationService)
        {
            this._navigationService = navigationService;
            this._authenticationViewModel = new AuthenticationViewModel(this._navigationService);
            this._accountViewModel = new AccountViewModel(this._navigationService);
            this._atrustViewModel = new atrustViewModel(this._navigationService);
        }
    }
}

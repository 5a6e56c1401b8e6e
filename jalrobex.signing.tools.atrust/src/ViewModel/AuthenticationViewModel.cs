/*
 * Drives the login screen: it signs in with a username and password, or with an account id and
 * access token, and signs out again. Both login paths build a fresh data service for the chosen
 * Sandbox flag, fetch the account and then its marks, hand both to the main view model's
 * AccountViewModel, then set Authenticated and navigate to AccountView. On any failure the data
 * service is nulled again and a resource-defined or fallback error message is shown. Busy stays
 * true during a login, and the can-execute checks of all three commands read it.
 */
using GalaSoft.MvvmLight.CommandWpf;
using jalrobex.signing.tools.atrust.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using Newtonsoft.Json;

namespace jalrobex.signing.tools.atrust.ViewModel
{
    public class AuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Shape of the optional JSON file passed as the first command-line argument; every field
        /// is optional, so a partial file still deserializes.
        /// </summary>
        private class CommandLineFile
        {
            [JsonProperty(Required = Required.Default)]
            public Guid? AccountId { get; set; }
            [JsonProperty(Required = Required.Default)]
            public string AccessToken { get; set; }
            [JsonProperty(Required = Required.Default)]
            public bool? Sandbox { get; set; }
        }

        public AuthenticationViewModel(IFrameNavigationService navigationService) :
            base(navigationService)
        {
            // Element 0 is the program's own path, so a length above 1 means a file path was
            // given.
            var args = Environment.GetCommandLineArgs();
            if (args != null && args.Length > 1)
            {
                try
                {
                    // A missing file, bad JSON or a file holding just null all end in the empty
                    // catch and leave the login fields unset.
                    var file = JsonConvert.DeserializeObject<CommandLineFile>(File.ReadAllText(args[1]));
                    // The token and sandbox flag are applied only when an account id is present; a
                    // file with only AccessToken changes nothing. The Guid is stored in its
                    // default hyphenated text form.
                    if (file.AccountId != null)
                    {
                        AccountId = file.AccountId.Value.ToString();
                        if (!string.IsNullOrWhiteSpace(file.AccessToken))
                        {
                            AccessToken = file.AccessToken;
                        }
                        if (file.Sandbox != null)
                        {
                            Sandbox = file.Sandbox.Value;
                        }
                      
                    }
                }
                catch(Exception)
                {
                    
                }
            }
        }

        private string _message = string.Empty;

        private bool _sandbox;

        /// <summary>
        /// Read only when a login calls CreateDataService, so changing it after login does not
        /// affect the current service.
        /// </summary>
        public bool Sandbox
        {
            get { return _sandbox; }
            set { Set(ref _sandbox, value); }
        }


        private bool _authenticated;

        public bool Authenticated
        {
            get { return _authenticated; }
            // Private, so only the login and logout paths change it.
            private set
            {
                Set(ref _authenticated, value);
                // NotAuthenticated has no backing field, so bindings to it refresh only through
                // this explicit notification.
                RaisePropertyChanged(nameof(NotAuthenticated));
            }
        }

        public bool NotAuthenticated
        {
            get { return !_authenticated; }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        /// <summary>
        /// Username, Password, AccountId and AccessToken are auto-properties that raise no change
        /// notification, so assignments from code are not pushed to bindings.
        /// </summary>
        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Takes the PasswordBox itself as the parameter; the password is read from it at login
        /// time, not from the Password property.
        /// </summary>
        private RelayCommand<PasswordBox> _loginByPasswordCommand;
        public RelayCommand<PasswordBox> LoginByPasswordCommand
        {
            get
            {
                // Created on first get and cached. The async lambda makes Execute return at the
                // first await, and Busy, already true by then, blocks a second start.
                return _loginByPasswordCommand
                    ?? (_loginByPasswordCommand = new RelayCommand<PasswordBox>(
                                          async (passwordBox) => await LoginByPassword(passwordBox),
                        (passwordBox) => !Busy));
            }
        }

        public string AccountId
        {
            get;
            set;
        }

        public string AccessToken
        {
            get;
            set;
        }

        private RelayCommand _loginByAccessTokenCommand;
        public RelayCommand LoginByAccessTokenCommand
        {
            get
            {
                return _loginByAccessTokenCommand
                    ?? (_loginByAccessTokenCommand = new RelayCommand(
                    async () => await LoginByAccessToken(),
                        () => !Busy));
            }
        }

        private RelayCommand _logoutCommand;
        public RelayCommand LogoutCommand
        {
            get
            {
                // Logout is enabled only when not busy and authenticated.
                return _logoutCommand
                    ?? (_logoutCommand = new RelayCommand(
                    () => LogOut(),
                        () => !Busy && Authenticated));
            }
        }

        /// <summary>
        /// Clears all credential fields and the message, calls ResetHistory before showing
        /// AuthenticationView, drops the account from the shared AccountViewModel, and only then
        /// nulls the data service.
        /// </summary>
        private void LogOut()
        {
            Authenticated = false;
            Username = string.Empty;
            Password = string.Empty;
            AccountId = string.Empty;
            AccessToken = string.Empty;
            Message = string.Empty;

            this._navigationService.ResetHistory();
            this._navigationService.NavigateTo("AuthenticationView");

            this.mainViewModel.AccountViewModel.AccountModel = null;

            base.DestroyDataService();

        }

        /// <summary>
        /// Uses AccountId and AccessToken as already set, from the command-line file or the UI,
        /// without requesting a token.
        /// </summary>
        private async Task LoginByAccessToken()
        {
            Busy = true;
            try
            {
                // A new service is built on each attempt, so a changed Sandbox flag takes effect
                // at the next login.
                base.CreateDataService(Sandbox);

                // The resource text is a format string whose {0} receives the portal URL; without
                // the resource an English fallback is used.
                if (App.Current.Resources.Contains("messagetrylogin"))
                {
                    Message = string.Format(App.Current.Resources["messagetrylogin"].ToString(), _dataService?.PortalUrl);
                }
                else
                {
                    Message = "Try to login on " + _dataService?.PortalUrl;
                }

                // The account is fetched before the marks because GetProovedAccountMarks takes the
                // account model as input.
                AccountModel account = await _dataService?.GetAccount(AccountId, AccessToken);

                this.mainViewModel.AccountViewModel.AccountModel = account;

                string[] marks = await this._dataService?.GetProovedAccountMarks(account, AccessToken);

                this.mainViewModel.AccountViewModel.AccountMarks = marks;

                // Set only after both fetches succeed, so a failure in either leaves the user
                // signed out.
                Authenticated = true;
                this._navigationService.ResetHistory();
                this._navigationService.NavigateTo("AccountView");
                Message = string.Empty;
            }
            catch (Exception ex)
            {
                // Nulls the shared service until the next login. An account already assigned
                // before a failed marks fetch stays on AccountViewModel.
                base.DestroyDataService();

                if (App.Current.Resources.Contains("messagefailedlogin"))
                {
                    Message = string.Format(App.Current.Resources["messagefailedlogin"].ToString(), ex.Message);
                }
                else
                {
                    Message = "Login failed: " + ex.Message;
                }
                Password = string.Empty;
            }
            // Placed after the try/catch, so Busy is cleared after both success and a handled
            // failure.
            Busy = false;
        }

        private async Task LoginByPassword(PasswordBox passwordBox)
        {
            Busy = true;

            try
            {
                base.CreateDataService(Sandbox);

                if (App.Current.Resources.Contains("messagetrylogin"))
                {
                    Message = string.Format(App.Current.Resources["messagetrylogin"].ToString(), _dataService?.PortalUrl);
                }
                else
                {
                    Message = "Try to login on " + _dataService?.PortalUrl;
                }
                // Held only in this local; the Password property is not set from it.
                var password = passwordBox.Password;

                AccountAccessTokenModel response = await this._dataService?.GetAccessToken(Username, password);

                // A null response or a blank id or token counts as failure; this parameterless
                // Exception reaches the catch like any other, so the message shows the framework's
                // default exception text.
                if (response == null || string.IsNullOrWhiteSpace(response.AccountId) || string.IsNullOrWhiteSpace(response.AccessToken))
                {
                    throw new Exception();
                }

                // Kept on the view model so the account fetch below and later token use read the
                // issued values.
                AccountId = response.AccountId;
                AccessToken = response.AccessToken;

                AccountModel account = await this._dataService?.GetAccount(AccountId, AccessToken);

                this.mainViewModel.AccountViewModel.AccountModel = account;

                string[] marks = await this._dataService?.GetProovedAccountMarks(account, AccessToken);

                this.mainViewModel.AccountViewModel.AccountMarks = marks;

                Authenticated = true;
                this._navigationService.ResetHistory();
                this._navigationService.NavigateTo("AccountView");
                Message = string.Empty;
            }
            catch (Exception ex)
            {
                base.DestroyDataService();

                if (App.Current.Resources.Contains("messagefailedlogin"))
                {
                    Message = string.Format(App.Current.Resources["messagefailedlogin"].ToString(), ex.Message);
                }
                else
                {
                    Message = "Login failed: " + ex.Message;
                }
                // Only the Password property is blanked; the PasswordBox content is not touched
                // here.
                Password = string.Empty;
            }
            Busy = false;
        }
    }
}

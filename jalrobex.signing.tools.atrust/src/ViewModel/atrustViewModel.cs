/*
 * Reads signature cards through PC/SC smart card readers, registers them as signature creation
 * units on a portal through the data service, and can feed the stored unit into a JSON cash box
 * template. Commands bound from the views start the private workflows. Each workflow sets Busy,
 * writes its status into Message (using a resource string when one exists, otherwise a built-in
 * text) and clears Busy at the end. Every card access first points the card client's Reader0
 * registry value at the selected reader and puts the previous value back afterwards. Creating a
 * card runs an external personalization tool, then reads and stores the card. Storing a card runs
 * the template, which creates a cash box and navigates to the cash box view.
 */
using jalrobex.signing.tools.atrust.Model;
using PCSC;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Org.BouncyCastle.X509;
using jalrobex.signing;
using System.Diagnostics;

namespace jalrobex.signing.tools.atrust.ViewModel
{
    /// <summary>
    /// View model shared by the card pages. It reacts to page changes from the navigation service
    /// and keeps the card just read in SignaturCreationUnitATModel between the read, store and
    /// create steps.
    /// </summary>
    public class atrustViewModel : BaseViewModel
    {
        #region private variables
        private String _description = String.Empty;
        private String _template = String.Empty;
        private bool _executeTemplate;
        private String _message = String.Empty;
        private String _email;
        private String _accountMark;
        /// <summary>
        /// Starts as an empty array, so bindings and the indexing in the card workflows see an
        /// array before the background reader scan has finished.
        /// </summary>
        private String[] _readerList = new string[0];
        private int _readerIndex;
        /// <summary>
        /// Stays null until the stored-units page has been opened at least once.
        /// </summary>
        private SignaturCreationUnitATModel[] _storedSignaturCreationUnits;

        private RelayCommand _refreshReaderListCommand;
        private RelayCommand _readCardCommand;
        private RelayCommand<bool> _readStoreCardCommand;
        private RelayCommand<bool> _storeCardCommand;
        private RelayCommand<bool> _createCardCommand;
        private RelayCommand _loadTemplateCommand;
        private RelayCommand _saveTemplateCommand;
        private RelayCommand _runTemplateCommand;
        private RelayCommand _downloadLauncherCommand;
        #endregion

        /// <summary>
        /// GetCommandLineArgs puts the program path at index 0, so args[1] is the first user
        /// argument: the path of a JSON file whose Template value, if not blank, preloads the
        /// template. A missing file, bad JSON or a JSON null result is swallowed by the empty
        /// catch, and Template stays empty.
        /// </summary>
        public atrustViewModel(IFrameNavigationService navigationService) : base(navigationService)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args != null && args.Length > 1)
            {
                try
                {
                    var configFile = JsonConvert.DeserializeObject<CommandLineFile>(File.ReadAllText(args[1]));
                    if (!string.IsNullOrWhiteSpace(configFile.Template))
                    {
                        Template = configFile.Template;
                    }
                }
                catch (Exception)
                {
                }
            }

            navigationService.PropertyChanged += NavigationService_PropertyChanged;


            // The reader scan is started and not awaited, so the constructor returns at once and
            // ReaderList fills in later through its change notification.
            Task.Factory.StartNew(async () => { await GetReaderList(); });
        }

        /// <summary>
        /// Runs on every change of CurrentPageKey. It starts each page with a fresh unit model and
        /// an empty message, then adds warnings for missing account data that the create-card
        /// command also checks in its CanExecute.
        /// </summary>
        private async void NavigationService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPageKey")
            {
                SignaturCreationUnitATModel = new SignaturCreationUnitATModel();
                SerialNumberDecimal = string.Empty;
                Message = string.Empty;
                // The new-card page needs an account e-mail and at least one account mark. A
                // missing item adds a warning that points to the portal URL instead of blocking
                // the page.
                if (_navigationService.CurrentPageKey == "CreateNewAT1View")
                {
                    if (string.IsNullOrWhiteSpace(mainViewModel.AccountViewModel?.AccountModel?.EMailAddress1))
                    {
                        if (Application.Current.Resources.Contains("messageemailnotset"))
                        {
                            Message += string.Format(Application.Current.Resources["messageemailnotset"].ToString(), _dataService?.PortalUrl);
                        }
                        else
                        {
                            Message += "e-mail address is not set for account, please update account-main-data in " + _dataService?.PortalUrl + "! ";
                        }
                    }
                    Email = mainViewModel.AccountViewModel?.AccountModel?.EMailAddress1;

                    // No null-conditional is used on AccountViewModel here, unlike in the e-mail
                    // check above.
                    if ((mainViewModel.AccountViewModel.AccountMarks == null) || (mainViewModel.AccountViewModel.AccountMarks.Length == 0))
                    {
                        if (Application.Current.Resources.Contains("messagenoprooveddata"))
                        {
                            Message += string.Format(Application.Current.Resources["messagenoprooveddata"].ToString(), _dataService?.PortalUrl);
                        }
                        else
                        {
                            Message += "no prooved account data for vat-number, tax-number or gln-number found for account, please update and proove account-main-data in " + _dataService?.PortalUrl + "! ";
                        }
                    }
                }
                else if (_navigationService.CurrentPageKey == "CreateStoredAT1View")
                {
                    if (string.IsNullOrWhiteSpace(mainViewModel.AccountViewModel?.AccountModel?.EMailAddress1))
                    {
                        if (Application.Current.Resources.Contains("messageemailnotset"))
                        {
                            Message += string.Format(Application.Current.Resources["messageemailnotset"].ToString(), _dataService?.PortalUrl);
                        }
                        else
                        {
                            Message += "e-mail address is not set for account, please update account-main-data in " + _dataService?.PortalUrl + "! ";
                        }
                    }
                    Email = mainViewModel.AccountViewModel?.AccountModel?.EMailAddress1;
                    // The list is cleared before the request, so a failed load leaves an empty
                    // list rather than the one from an earlier visit.
                    StoredSignaturCreationUnits = new SignaturCreationUnitATModel[0];
                    try
                    {
                        // Units are fetched under two package names and joined. Only entries with
                        // a blank ZDA and a blank SN are kept, meaning records on the portal that
                        // carry no card data yet.
                        var scus1 = await _dataService?.GetSignaturCreationUnitATs("jalrobex.signing.atrustapdu", mainViewModel.AuthenticationViewModel.AccountId, mainViewModel.AuthenticationViewModel.AccessToken);
                        var scus2 = await _dataService?.GetSignaturCreationUnitATs("jalrobex.signing.atapdu", mainViewModel.AuthenticationViewModel.AccountId, mainViewModel.AuthenticationViewModel.AccessToken);
                        var newSignaturCreationUnits = scus1.Concat(scus2).ToArray();
                        StoredSignaturCreationUnits = newSignaturCreationUnits.Where(scu =>
                        {
                            return string.IsNullOrWhiteSpace(scu.ZDA) && string.IsNullOrWhiteSpace(scu.SN);
                        }).ToArray();
                    }
                    catch (Exception ex)
                    {
                        // A failed request shows its error instead of an empty list.
                        Message += "Error reading stored units: " + ex.Message;
                    }
                }
            }
        }

        #region public properties
        public string Description
        {
            get { return _description; }
            set { Set(ref _description, value); }
        }

        public string Template
        {
            get { return _template; }
            set { Set(ref _template, value); }
        }

        public bool ExecuteTemplate
        {
            get { return _executeTemplate; }
            set { Set(ref _executeTemplate, value); }
        }

        /// <summary>
        /// A plain auto property with no change notification. readCard raises PropertyChanged for
        /// it by name after it has filled the model.
        /// </summary>
        public jalrobex.signing.tools.atrust.Model.SignaturCreationUnitATModel SignaturCreationUnitATModel { get; set; }

        /// <summary>
        /// Filled by readCard with the certificate serial in decimal. createCard uses an empty
        /// value to mean that no readable card was found.
        /// </summary>
        public string SerialNumberDecimal { get; set; }

        public jalrobex.signing.tools.atrust.Model.NewCashBoxModel NewCashBoxModel { get; set; }

        /// <summary>
        /// Fixed package name given to newly created units. The stored-units query also looks under
        /// a second package name.
        /// </summary>
        public string PackageName
        {
            get { return "jalrobex.signing.atapdu"; }
        }

        public string PackageVersion
        {
            get { return "latest"; }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public string Email
        {
            get { return _email; }
            set { Set(ref _email, value); }
        }

        public string AccountMark
        {
            get { return _accountMark; }
            set { Set(ref _accountMark, value); }
        }

        public string[] ReaderList
        {
            get { return _readerList; }
            set { Set(ref _readerList, value); }
        }

        public int ReaderIndex
        {
            get { return _readerIndex; }
            set { Set(ref _readerIndex, value); }
        }

        public SignaturCreationUnitATModel[] StoredSignaturCreationUnits
        {
            get { return _storedSignaturCreationUnits; }
            set { Set(ref _storedSignaturCreationUnits, value); }
        }
        #endregion

        #region public commands
        /// <summary>
        /// Each command is created on first access and cached in its field. Their CanExecute checks
        /// read Busy, so a running workflow disables the buttons.
        /// </summary>
        public RelayCommand RefreshReaderListCommand
        {
            get { return _refreshReaderListCommand ?? (_refreshReaderListCommand = new RelayCommand(async () => { await GetReaderList(); }, () => !Busy)); }
        }

        public RelayCommand ReadCardCommand
        {
            get { return _readCardCommand ?? (_readCardCommand = new RelayCommand(async () => { await readCard(); }, () => !Busy)); }
        }

        public RelayCommand<bool> ReadStoreCardCommand
        {
            // The bool parameter is passed through to storeCard: true updates an existing portal
            // record, false creates a new one.
            get { return _readStoreCardCommand ?? (_readStoreCardCommand = new RelayCommand<bool>(async (update) => { await readStoreCard(update); }, (update) => !Busy)); }
        }

        public RelayCommand<bool> StoreCardCommand
        {
            get { return _storeCardCommand ?? (_storeCardCommand = new RelayCommand<bool>(async (update) => { await storeCard(update); }, (update) => !Busy)); }
        }

        public RelayCommand<bool> CreateCardCommand
        {
            // Enabled only when the account has an e-mail address and at least one account mark.
            // These are the same conditions the new-card page warns about.
            get { return _createCardCommand ?? (_createCardCommand = new RelayCommand<bool>(async (update) => { await createCard(); }, (update) => !Busy && mainViewModel.AccountViewModel != null && !string.IsNullOrWhiteSpace(mainViewModel.AccountViewModel?.AccountModel?.EMailAddress1) && mainViewModel.AccountViewModel.AccountMarks != null && mainViewModel.AccountViewModel.AccountMarks.Length > 0)); }
        }

        public RelayCommand LoadTemplateCommand
        {
            get { return _loadTemplateCommand ?? (_loadTemplateCommand = new RelayCommand(() => { loadTemplate(); }, () => !Busy)); }
        }

        public RelayCommand SaveTemplateCommand
        {
            get { return _saveTemplateCommand ?? (_saveTemplateCommand = new RelayCommand(() => { saveTemplate(); }, () => !Busy)); }
        }

        public RelayCommand RunTemplateCommand
        {
            get { return _runTemplateCommand ?? (_runTemplateCommand = new RelayCommand(async () => { await runTemplate(); }, () => !Busy)); }
        }

        public RelayCommand DownloadLauncherCommand
        {
            // Enabled only after runTemplate has set NewCashBoxModel with an access token, because
            // the download needs that token for its Authorization header.
            get { return _downloadLauncherCommand ?? (_downloadLauncherCommand = new RelayCommand(() => { downloadLauncher(); }, () => !Busy && NewCashBoxModel != null && !string.IsNullOrWhiteSpace(NewCashBoxModel.AccessToken))); }
        }
        #endregion

        #region private
        /// <summary>
        /// Load and save share templateDialogFileOk, which tells them apart by the dialog type that
        /// raised the event.
        /// </summary>
        private void loadTemplate()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "json files|*.json|all files|*.*";
            ofd.FilterIndex = 1;
            ofd.FileOk += templateDialogFileOk;
            ofd.ShowDialog();
        }

        private void saveTemplate()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "json files|*.json|all files|*.*";
            sfd.FilterIndex = 1;
            sfd.FileOk += templateDialogFileOk;
            sfd.ShowDialog();

        }

        /// <summary>
        /// Suggests a default file name. The download itself starts only in the FileOk handler,
        /// once the user confirms a target path.
        /// </summary>
        private void downloadLauncher()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "zip files|*.zip|all files|*.*";
            sfd.FilterIndex = 1;
            sfd.FileName = "jalrobex.service.launcher";
            sfd.FileOk += downloadLauncherDialogFileOk;
            sfd.ShowDialog();
        }

        /// <summary>
        /// Builds the download URL from PackagesUrl, the cash box id and fixed query values. It
        /// authenticates with HTTP Basic, using the Base64 of UTF-8 "CashBoxId:AccessToken".
        /// WebClient.DownloadFile is synchronous, so the dialog callback waits until the file is
        /// written. Failures only replace Message.
        /// </summary>
        private void downloadLauncherDialogFileOk(object sender, CancelEventArgs e)
        {
            if (!e.Cancel)
            {
                var dialog = sender as SaveFileDialog;
                if (dialog != null)
                {
                    var downLoadUrl = $"{_dataService?.PackagesUrl}{NewCashBoxModel.CashBoxId}.download?launcher=jalrobex.service.launcher&version=latest&offline=false";
                    var client = new WebClient();
                    // For example, an id "1" and a token "t" give the Base64 of the bytes of
                    // "1:t".
                    var authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(NewCashBoxModel.CashBoxId.ToString() + ":" + NewCashBoxModel.AccessToken));
                    client.Headers.Add("Authorization", "Basic " + authorization);
                    try
                    {
                        client.DownloadFile(downLoadUrl, dialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        Message = "Error downloading launcher: " + ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// On open, the chosen file's text replaces Template. On save, Template is written to the
        /// chosen path. Both happen only if the dialog was not cancelled.
        /// </summary>
        private void templateDialogFileOk(object sender, CancelEventArgs e)
        {
            if (!e.Cancel)
            {
                if (sender is OpenFileDialog)
                {
                    OpenFileDialog ofd = (OpenFileDialog)sender;
                    Template = File.ReadAllText(ofd.FileName);
                }
                else if (sender is SaveFileDialog)
                {
                    SaveFileDialog sfd = (SaveFileDialog)sender;
                    File.WriteAllText(sfd.FileName, Template);
                }
            }
        }

        /// <summary>
        /// Reads ZDA and certificate from the card in the selected reader on a thread-pool thread.
        /// It fills the unit model and SerialNumberDecimal and clears Message on success. Errors,
        /// including an empty reader list that makes ReaderList[ReaderIndex] throw, end up in the
        /// catch and become an error message.
        /// </summary>
        private async Task readCard()
        {
            Busy = true;
            if (Application.Current.Resources.Contains("messagetryreadcard"))
            {
                Message = string.Format(Application.Current.Resources["messagetryreadcard"].ToString());
            }
            else
            {
                Message = "Trying to read card";
            }
            try
            {
                await Task.Run(() =>
                {
                    if (SignaturCreationUnitATModel == null)
                    {
                        SignaturCreationUnitATModel = new SignaturCreationUnitATModel();
                    }
                    // Saves the current reader setting so the finally block can restore it.
                    // Registry.GetValue returns "*" when the value is missing under an existing
                    // key.
                    string asignReader = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", "*");

                    try
                    {
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", ReaderList[ReaderIndex]);
                        // On 64-bit Windows the setting is also written to the WOW6432Node view,
                        // so a 32-bit client reads the same reader name.
                        if (Environment.Is64BitOperatingSystem)
                        {
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", ReaderList[ReaderIndex]);
                        }
                        using (atrustasign atrustasign = new atrustasign(new Dictionary<string, object>()))
                        {
                            SignaturCreationUnitATModel.ZDA = atrustasign.ZDA();
                            byte[] cert = atrustasign.Certificate();
                            SignaturCreationUnitATModel.CertificateBase64 = Convert.ToBase64String(cert);
                            X509CertificateParser parser = new X509CertificateParser();
                            X509Certificate x509Certificate = parser.ReadCertificate(cert);
                            // The serial is stored in hex with a 0x prefix and, separately, in
                            // decimal. For example, a serial of 255 gives SN "0x" + "ff" = "0xff"
                            // and SerialNumberDecimal "255".
                            SignaturCreationUnitATModel.SN = "0x" + x509Certificate.SerialNumber.ToString(16);
                            SerialNumberDecimal = x509Certificate.SerialNumber.ToString();
                        }
                    }
                    finally
                    {

                        // Restores the saved reader name in both registry views, whether the read
                        // succeeded or threw.
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", asignReader);
                        if (Environment.Is64BitOperatingSystem)
                        {
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", asignReader);
                        }
                    }
                });
                // An empty Message is the success signal that readStoreCard checks after awaiting
                // this method.
                Message = String.Empty;
            }
            catch (Exception e)
            {
                if (Application.Current.Resources.Contains("messageerrorreadcard"))
                {
                    Message = string.Format(Application.Current.Resources["messageerrorreadcard"].ToString(), e.Message);
                }
                else
                {
                    Message = "Error reading card: " + e.Message;
                }
            }
            // Both properties lack change notification and were set on the worker thread, so the
            // view is told to refresh them here.
            RaisePropertyChanged("SignaturCreationUnitATModel");
            RaisePropertyChanged("SerialNumberDecimal");
            // Busy is cleared even when readCard is nested inside storeCard or createCard.
            // storeCard sets it again right after its own read.
            Busy = false;
        }

        private async Task storeCard(bool update = false)
        {
            // A card with no serial number has not been read yet, so it is read first; when the
            // read yields no serial number either, nothing is stored and its message stays.
            if (SignaturCreationUnitATModel == null || string.IsNullOrWhiteSpace(SignaturCreationUnitATModel.SN))
            {
                await readCard();
                if  (SignaturCreationUnitATModel == null || string.IsNullOrWhiteSpace(SignaturCreationUnitATModel.SN))
                {
                    return;
                }
            }
            // Set only after the optional read above, because readCard clears Busy when it
            // finishes.
            Busy = true;
            if (Application.Current.Resources.Contains("messagetrystorecard"))
            {
                Message = string.Format(Application.Current.Resources["messagetrystorecard"].ToString());
            }
            else
            {
                Message = "Trying to store card";
            }
            try
            {
                // Records the store time as UTC ticks on the unit model before it is sent.
                SignaturCreationUnitATModel.TimeStamp = DateTime.UtcNow.Ticks;
                // Update mode keeps any other configuration keys and only sets serialnumber. For
                // example, {"a":"1"} becomes {"a":"1","serialnumber":"0xff"}. A configuration that
                // is not a JSON object of strings is replaced by one holding only serialnumber.
                if (update)
                {
                    if (string.IsNullOrWhiteSpace(SignaturCreationUnitATModel.Configuration))
                    {
                        SignaturCreationUnitATModel.Configuration = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "serialnumber", SignaturCreationUnitATModel.SN } });
                    }
                    else
                    {
                        try
                        {
                            var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(SignaturCreationUnitATModel.Configuration);
                            if (dict.ContainsKey("serialnumber"))
                            {
                                dict["serialnumber"] = SignaturCreationUnitATModel.SN;
                            }
                            else
                            {
                                dict.Add("serialnumber", SignaturCreationUnitATModel.SN);
                            }
                            SignaturCreationUnitATModel.Configuration = JsonConvert.SerializeObject(dict);
                        }
                        catch (Exception)
                        {
                            SignaturCreationUnitATModel.Configuration = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "serialnumber", SignaturCreationUnitATModel.SN } });
                        }
                    }
                    await _dataService?.UpdateSignaturCreationUnitAT(SignaturCreationUnitATModel, mainViewModel.AuthenticationViewModel.AccountId, mainViewModel.AuthenticationViewModel.AccessToken);
                }
                else
                {
                    // A new unit takes the description, the operator id parsed from the account id
                    // (Guid.Parse throws on a malformed id), the fixed package name and version and
                    // a configuration with the serial number before it is created on the portal.
                    SignaturCreationUnitATModel.Description = Description;
                    SignaturCreationUnitATModel.PosOperatorId = Guid.Parse(mainViewModel.AuthenticationViewModel.AccountId);
                    SignaturCreationUnitATModel.PackageName = this.PackageName;
                    SignaturCreationUnitATModel.PackageVersion = this.PackageVersion;
                    SignaturCreationUnitATModel.Configuration = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "serialnumber", SignaturCreationUnitATModel.SN } });
                    // The id returned by the portal is saved on the model and shown in the success
                    // message. It then becomes scu0_id for the template.
                    var ftSignaturCreationUnitATId = await _dataService?.CreateSignaturCreationUnitAT(SignaturCreationUnitATModel, mainViewModel.AuthenticationViewModel.AccountId, mainViewModel.AuthenticationViewModel.AccessToken);
                    SignaturCreationUnitATModel.ftSignaturCreationUnitATId = ftSignaturCreationUnitATId;
                }
                if (Application.Current.Resources.Contains("messagesuccessstorecard"))
                {
                    Message = string.Format(Application.Current.Resources["messagesuccessstorecard"].ToString(), SignaturCreationUnitATModel.ftSignaturCreationUnitATId);
                }
                else
                {
                    Message = String.Format("Card stored with id {0}", SignaturCreationUnitATModel.ftSignaturCreationUnitATId);
                }
            }
            catch (Exception e)
            {
                if (Application.Current.Resources.Contains("messageerrorstorecard"))
                {
                    Message = string.Format(Application.Current.Resources["messageerrorstorecard"].ToString(), e.Message);
                }
                else
                {
                    Message = "Error storing card: " + e.Message;
                }
                // A store failure returns before the template step, so no cash box is created for
                // a unit that was not saved.
                Busy = false;
                return;
            }
            // Template parameters describing unit 0. runTemplate sends them with the template to
            // CreateCashBox.
            Dictionary<string, string> parameter = new Dictionary<string, string>()
            {
                {"description", Description},
                {"scu0_id", SignaturCreationUnitATModel.ftSignaturCreationUnitATId.ToString()},
                {"scu0_zda", SignaturCreationUnitATModel.ZDA},
                {"scu0_sn", SignaturCreationUnitATModel.SN}
            };
            // If Template is blank, runTemplate does nothing beyond toggling Busy, and the success
            // message stays.
            await runTemplate(parameter);
            Busy = false;
        }

        /// <summary>
        /// Reads first and stores only if the read left Message empty, which is what a successful
        /// readCard does.
        /// </summary>
        private async Task readStoreCard(bool update = false)
        {
            await readCard();
            if (string.IsNullOrWhiteSpace(Message))
            {
                await storeCard(update);
            }
        }

        /// <summary>
        /// Personalizes a blank card with the external tool and then stores it. A card that can
        /// already be read is treated as already written and is not touched.
        /// </summary>
        private async Task createCard(bool update = false)
        {
            if (string.IsNullOrEmpty(mainViewModel.AccountViewModel?.AccountModel?.EMailAddress1))
            {
                if (Application.Current.Resources.Contains("messagenoemailcreatecard"))
                {
                    Message = string.Format(Application.Current.Resources["messagenoemailcreatecard"].ToString());
                }
                else
                {
                    Message = "No E-Mail address set!";
                }
                Busy = false;
                return;
            }
            if (string.IsNullOrWhiteSpace(AccountMark))
            {
                if (Application.Current.Resources.Contains("messagenomarkcreatecard"))
                {
                    Message = string.Format(Application.Current.Resources["messagenomarkcreatecard"].ToString());
                }
                else
                {
                    Message = "No account mark set!";
                }
                Busy = false;
                return;
            }
            // Cleared so that a serial left from an earlier read cannot make the check below treat
            // a blank card as already written.
            SerialNumberDecimal = String.Empty;
            try
            {
                // On a blank card readCard reports its own error and leaves SerialNumberDecimal
                // empty, so the flow goes on to personalization.
                await readCard();
                if (!string.IsNullOrEmpty(SerialNumberDecimal))
                {
                    if (Application.Current.Resources.Contains("messagecardalreadycreated"))
                    {
                        Message = string.Format(Application.Current.Resources["messagecardalreadycreated"].ToString());
                    }
                    else
                    {
                        Message = "SmartCard already written. Use \"Existing SmartCard\" to store it into jalrobex.Portal.";
                    }
                    Busy = false;
                    return;
                }
            }
            catch (Exception)
            {

            }

            Busy = true;
            if (Application.Current.Resources.Contains("messagetrycreatecard"))
            {
                Message = string.Format(Application.Current.Resources["messagetrycreatecard"].ToString());
            }
            else
            {
                Message = "Trying to personalize card!";
            }
            try
            {
                // The personalization tool is expected in a Tools folder next to the entry
                // assembly.
                string atrustRegistrierkasseExe = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Tools", "ATrustRegistrierkasseChip.exe");
                bool personalized = false;
                string asignReader = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", "*");
                try
                {
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", ReaderList[ReaderIndex]);
                    if (Environment.Is64BitOperatingSystem)
                    {
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", ReaderList[ReaderIndex]);
                    }
                    // Double quotes are removed from the e-mail so that it stays one quoted
                    // argument. For example, AccountMark "M" and e-mail x"y give the arguments "
                    // -M -Email "xy"". If Process.Start throws, the finally block still restores
                    // the reader name and the outer catch reports the error.
                    personalized = await RunProcessAsync(atrustRegistrierkasseExe, " -" + AccountMark + " -Email \"" + (Email ?? string.Empty).Replace("\"", string.Empty) + "\"");
                }
                finally
                {
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", asignReader);
                    if (Environment.Is64BitOperatingSystem)
                    {
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", asignReader);
                    }
                }
                await Task.Delay(3000);

                // A non-zero exit code is not taken as final. The card is read again, and only
                // when that read yields no serial number is the failure message shown.
                if (!personalized)
                {
                    try
                    {
                        await readCard();
                        if (string.IsNullOrWhiteSpace(SerialNumberDecimal))
                        {
                            // An empty exception sends a read without a serial into the same
                            // failure path as a read that throws.
                            throw new Exception();
                        }
                    }
                    catch (Exception)
                    {
                        if (Application.Current.Resources.Contains("messagefailedcreatecard"))
                        {
                            Message = string.Format(Application.Current.Resources["messagefailedcreatecard"].ToString());
                        }
                        else
                        {
                            Message = "Personalization of card failed!";
                        }
                        Busy = false;
                        return;

                    }
                }
                if (Application.Current.Resources.Contains("messagesuccesscreatecard"))
                {
                    Message = string.Format(Application.Current.Resources["messagesuccesscreatecard"].ToString());
                }
                else
                {
                    Message = "Personalization of card successfull!";
                }

                // Reads the newly written card, then stores it, which also runs the template. The
                // success message set above is replaced by readCard.
                await readCard();
                await storeCard(update);
            }
            catch (Exception e)
            {
                if (Application.Current.Resources.Contains("messageerrorcreatecard"))
                {
                    Message = string.Format(Application.Current.Resources["messageerrorcreatecard"].ToString(), e.Message);
                }
                else
                {
                    Message = "Error: " + e.Message;
                }
            }
            Busy = false;
        }

        /// <summary>
        /// Creates a cash box from the JSON template and the given parameters, then navigates to
        /// the cash box view. A blank template is skipped. Errors are shown in Message and the page
        /// stays.
        /// </summary>
        private async Task runTemplate(Dictionary<string, string> parameter = null)
        {
            Busy = true;
            try
            {
                if (!String.IsNullOrWhiteSpace(Template))
                {
                    // The result is discarded. The call only makes malformed JSON throw here, so
                    // it is reported before the portal is called.
                    JsonConvert.DeserializeObject(Template);

                    if (parameter == null)
                    {
                        parameter = new Dictionary<string, string>();
                    }

                    // The returned model supplies the cash box id and access token that
                    // DownloadLauncherCommand needs.
                    NewCashBoxModel = await _dataService?.CreateCashBox(Template, parameter, mainViewModel.AuthenticationViewModel.AccountId, mainViewModel.AuthenticationViewModel.AccessToken);
                    _navigationService.NavigateTo("CashBoxView");
                }
            }
            catch (Exception e)
            {
                Message = "Error executing template: " + e.Message;
                Busy = false;
                return;
            }
            Busy = false;
        }

        /// <summary>
        /// Lists the PC/SC readers in a system-scope context on a background task. If the context
        /// is not valid it is re-established once. A null result or any exception leaves an empty
        /// list instead of null.
        /// </summary>
        private Task GetReaderList()
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    using (SCardContext SCardContext = new SCardContext())
                    {
                        SCardContext.Establish(SCardScope.System);
                        Console.WriteLine($"{DateTime.Now:G} PCSC establish context");
                        if (SCardContext.CheckValidity() != SCardError.Success)
                        {
                            SCardContext.ReEstablish();
                            Console.WriteLine($"{DateTime.Now:G} PCSC re-establish context: {SCardContext.CheckValidity()}");
                        }
                        // ReaderList is assigned from the background task, and the view is updated
                        // through the property's change notification.
                        ReaderList = SCardContext.GetReaders();
                    }
                    if (ReaderList == null)
                    {
                        ReaderList = new string[0];
                    }
                }
                catch (Exception)
                {
                    ReaderList = new string[0];
                }
            });
        }

        /// <summary>
        /// Turns the process exit into a task. EnableRaisingEvents is needed for Exited to fire. An
        /// exit code of 0 gives true and any other code gives false. The process is disposed inside
        /// the handler once the code has been read.
        /// </summary>
        private Task<bool> RunProcessAsync(string fileName, string arguments)
        {
            var tcs = new TaskCompletionSource<bool>();

            var process = new Process
            {
                StartInfo = { FileName = fileName, Arguments = arguments, CreateNoWindow = true },
                EnableRaisingEvents = true
            };

            process.Exited += (sender, args) =>
            {
                if (process.ExitCode == 0)
                {
                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetResult(false);
                }
                process.Dispose();
            };

            process.Start();

            return tcs.Task;
        }
        #endregion

        /// <summary>
        /// Shape of the JSON file passed as the first command-line argument. Only Template is read
        /// from it.
        /// </summary>
        class CommandLineFile
        {
            /// <summary>
            /// Required.Default allows the property to be missing, which leaves Template null, so
            /// the constructor keeps its empty template.
            /// </summary>
            [JsonProperty(Required = Required.Default)]
            public string Template { get; set; }

        }
    }
}

/*
 * Gives every view model the navigation service, a Busy flag and access to the single data service
 * held by the MainViewModel resolved from SimpleIoc. CreateDataService and DestroyDataService keep
 * that MainViewModel copy and the IoC registration for IDataService in step, so both routes yield
 * the same instance or null.
 */
using GalaSoft.MvvmLight;
using CommonServiceLocator;
using System.Net.Http;
using jalrobex.signing.tools.atrust.Model;
using GalaSoft.MvvmLight.Ioc;

namespace jalrobex.signing.tools.atrust.ViewModel
{
    public class BaseViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        protected readonly IFrameNavigationService _navigationService;

        protected MainViewModel mainViewModel
        {
            get
            {
                // Resolved on every access, not cached.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        protected IDataService _dataService
        {
            get
            {
                return this.mainViewModel.DataService;
            }
        }

        protected void CreateDataService(bool sandbox)
        {
            var dataService = new DataService(sandbox);
            this.mainViewModel.SetDataService(dataService);
            // Unregistering first is needed because SimpleIoc rejects a second registration for
            // the same interface.
            SimpleIoc.Default.Unregister<IDataService>();
            SimpleIoc.Default.Register<IDataService>(() => dataService);
        }

        protected void DestroyDataService()
        {
            this.mainViewModel.SetDataService(null);
            SimpleIoc.Default.Unregister<IDataService>();
            SimpleIoc.Default.Register<IDataService>(() => null);
        }

        public BaseViewModel(IFrameNavigationService navigationService)
        {
            this._navigationService = navigationService;
        }

        private bool _busy;

        public bool Busy
        {
            get { return _busy; }
            protected set { Set(ref _busy, value); }
        }

    }
}

/*
 * Sets up the service container once, in the static constructor. SimpleIoc becomes the service
 * locator, IDataService starts out as a factory returning null, MainViewModel is registered, and a
 * frame navigation service with seven named pages is registered. Main resolves MainViewModel from
 * that container.
 */
using GalaSoft.MvvmLight;
using CommonServiceLocator;
using jalrobex.signing.tools.atrust.Model;
using GalaSoft.MvvmLight.Ioc;
using jalrobex.signing.tools.atrust.Design;

namespace jalrobex.signing.tools.atrust.ViewModel
{

    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);            

            // Both branches register a null factory; a real service replaces it only when a login
            // calls CreateDataService.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                SimpleIoc.Default.Register<IDataService>(() => null);
            }
            else
            {
                SimpleIoc.Default.Register<IDataService>(() => null);
            }

            // Only registered here, not built. Its constructor needs IFrameNavigationService,
            // which SetupNavigation registers right after, before any resolve.
            SimpleIoc.Default.Register<MainViewModel>();

            SetupNavigation();
        }

        private static void SetupNavigation()
        {
            var navigationService = new FrameNavigationService();
            // Keys are the names later passed to NavigateTo, such as "AccountView" after login.
            navigationService.Configure("AuthenticationView", new System.Uri("../View/AuthenticationView.xaml", System.UriKind.Relative));
            navigationService.Configure("AccountView", new System.Uri("../View/AccountView.xaml", System.UriKind.Relative));
            navigationService.Configure("CreateNewAT1View", new System.Uri("../View/CreateNewAT1View.xaml", System.UriKind.Relative));
            navigationService.Configure("CreateStoredAT1View", new System.Uri("../View/CreateStoredAT1View.xaml", System.UriKind.Relative));
            navigationService.Configure("ReadNewAT1View", new System.Uri("../View/ReadNewAT1View.xaml", System.UriKind.Relative));
            navigationService.Configure("TemplateView", new System.Uri("../View/TemplateView.xaml", System.UriKind.Relative));
            navigationService.Configure("CashBoxView", new System.Uri("../View/CashBoxView.xaml", System.UriKind.Relative));
            
            SimpleIoc.Default.Register<IFrameNavigationService>(() => navigationService);
        }

        public MainViewModel Main
        {
            get
            {
                // SimpleIoc caches the instance it creates, so every call returns the same
                // MainViewModel that BaseViewModel resolves.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public static void Cleanup()
        {

        }
    }
}

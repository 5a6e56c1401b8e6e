/*
 * Main window whose Loaded handler gets the frame navigation service from the service locator and
 * opens the page under the key AuthenticationView.
 */
using System.Windows;
using CommonServiceLocator;
using jalrobex.signing.tools.atrust.Model;

namespace jalrobex.signing.tools.atrust
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ServiceLocator.Current.GetInstance<IFrameNavigationService>().NavigateTo("AuthenticationView");
        }
    }
}

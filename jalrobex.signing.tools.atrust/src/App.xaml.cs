using System.Windows;

namespace jalrobex.signing.tools.atrust
{
    public partial class App : Application
    {
    }
}

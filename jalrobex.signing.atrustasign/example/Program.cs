using System;
using System.Collections.Generic;
using System.ServiceModel;
using jalrobex.ifPOS.v0;

namespace jalrobex.signing.example
{
    /// <summary>
    /// Does the host program's part: loads the signing unit with a configuration built from
    /// key=value arguments and serves it over WCF at the URL given first, until a line is read or
    /// standard input closes.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var url = new Uri(args[0]);
            var configuration = new Dictionary<string, object>();
            for (int i = 1; i < args.Length; i++)
            {
                var setting = args[i].Split(new[] { '=' }, 2);
                configuration[setting[0]] = setting.Length > 1 ? setting[1] : string.Empty;
            }

            using (var unit = new atrustasign(configuration))
            {
                var host = new ServiceHost(unit);
                host.AddServiceEndpoint(typeof(IATSSCD), new BasicHttpBinding(), url);
                host.Open();
                Console.WriteLine("Listening on {0}", url);
                Console.ReadLine();
                host.Close();
            }
        }
    }
}

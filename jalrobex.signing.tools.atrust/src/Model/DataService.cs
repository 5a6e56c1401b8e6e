/*
 * Wraps the HTTP calls to a portal service and a configuration service. The sandbox flag passed to
 * the constructor picks the base URLs. GetAccessToken takes a username and password and returns an
 * account id and access token. The other calls take that id and token and send them as the
 * "accountid" and "accesstoken" request headers. Each call builds and disposes its own HttpClient,
 * so no connection or header state is shared between calls. Except for GetProovedAccountMarks, a
 * non-success status throws an Exception whose text comes from the application resources when the
 * "messagefailedhttp" key exists.
 */
using GalaSoft.MvvmLight.Views;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

namespace jalrobex.signing.tools.atrust.Model
{
    public class DataService : IDataService
    {
        /// <summary>
        /// Set only in the constructor and read by all three URL properties, so an instance targets
        /// one environment for its whole lifetime.
        /// </summary>
        private bool _sandbox;
        public DataService(bool sandbox = false)
        {
            _sandbox = sandbox;
        }

        /// <summary>
        /// Ends with a slash, because callers append relative paths such as
        /// "account/getaccesstoken" directly.
        /// </summary>
        public string PortalUrl
        {
            get
            {
                if (_sandbox)
                {
                    return "https://portal-sandbox.example/";
                }

                return "https://portal.example/";
            }
        }

        /// <summary>
        /// Base address for the data-check, signature creation unit and configuration calls; like
        /// the portal URL it ends with a slash.
        /// </summary>
        public string HelipadUrl
        {
            get
            {
                if (_sandbox)
                {
                    return "https://config-sandbox.example/";
                }

                return "https://config.example/";
            }
        }

        public string PackagesUrl
        {
            get
            {
                if (_sandbox)
                {
                    return "https://packages-sandbox.example/";
                }

                return "https://packages.example/";
            }
        }

        /// <summary>
        /// Posts the credentials as a form-encoded body. A success status alone is not enough: the
        /// JSON result must also carry a usable account id and token.
        /// </summary>
        public async Task<AccountAccessTokenModel> GetAccessToken(string username, string password)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                var accessTokenResult = await httpClient.PostAsync(PortalUrl + "account/getaccesstoken", new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username),
                    new KeyValuePair<string, string>("password", password),
                }));

                if (accessTokenResult.IsSuccessStatusCode)
                {
                    var accountAccessTokenModel = JsonConvert.DeserializeObject<AccountAccessTokenModel>(await accessTokenResult.Content.ReadAsStringAsync());

                    // Rejects a blank id, the text of the empty Guid and a blank token. All three
                    // count as a failed login even though the server answered with success.
                    if (string.IsNullOrWhiteSpace(accountAccessTokenModel.AccountId) ||
                        accountAccessTokenModel.AccountId == Guid.Empty.ToString() ||
                        string.IsNullOrWhiteSpace(accountAccessTokenModel.AccessToken))
                    {
                        throw new Exception("Login-Error @ " + PortalUrl);
                    }
                    return accountAccessTokenModel;
                }
                else
                {
                    // StatusCode is an enum, so it prints as a name. For example, a 401 gives
                    // "Error response Unauthorized from " followed by the portal URL.
                    var message = "Error response " + accessTokenResult.StatusCode + " from " + PortalUrl;
                    // Application.Current must be a running WPF application here. The resource is
                    // used as a format string, with {0} for the status and {1} for the base URL.
                    if (Application.Current.Resources.Contains("messagefailedhttp"))
                    {
                        message = string.Format(Application.Current.Resources["messagefailedhttp"].ToString(), accessTokenResult.StatusCode, PortalUrl);
                    }
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Sends the credentials only as headers and posts with no body; the response JSON is
        /// turned into an AccountModel.
        /// </summary>
        public async Task<AccountModel> GetAccount(string accountId, string accessToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("accountid", accountId);
                httpClient.DefaultRequestHeaders.Add("accesstoken", accessToken);
                var accountResult = await httpClient.PostAsync(PortalUrl + "account/getaccountdetails", null);

                if (accountResult.IsSuccessStatusCode)
                {
                    var accountModel = JsonConvert.DeserializeObject<AccountModel>(await accountResult.Content.ReadAsStringAsync());
                    return accountModel;
                }
                else
                {
                    var message = "Error response " + accountResult.StatusCode + " from " + PortalUrl;
                    if (Application.Current.Resources.Contains("messagefailedhttp"))
                    {
                        message = string.Format(Application.Current.Resources["messagefailedhttp"].ToString(), accountResult.StatusCode, PortalUrl);
                    }
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Runs up to three data checks in the order GLN, tax and VAT, skipping any field that is
        /// blank. A failed status or a false answer just leaves that mark out, and nothing is
        /// thrown. For example, a confirmed GLN "123", a blank tax id and a VAT check that answers
        /// false give ["GLN 123"]. With every field blank, no request is sent and the array is
        /// empty.
        /// </summary>
        public async Task<string[]> GetProovedAccountMarks(AccountModel accountModel, string accessToken)
        {
            List<string> marks = new List<string>();
            using (HttpClient httpClient = new HttpClient())
            {
                // The headers are set once on the shared client, so all three GET requests carry
                // them.
                httpClient.DefaultRequestHeaders.Add("accountid", accountModel.Id.ToString());
                httpClient.DefaultRequestHeaders.Add("accesstoken", accessToken);
                httpClient.DefaultRequestHeaders.Add("version", "v0");

                if (!string.IsNullOrWhiteSpace(accountModel.ft_id_gln))
                {
                    // The value is URL-encoded, so characters such as "&" or spaces cannot split
                    // the query string.
                    var checkGlnResult = await httpClient.GetAsync($"{HelipadUrl}api/account/datacheck/{accountModel.Id}?itemname=ft_id_gln&itemvalue={HttpUtility.UrlEncode(accountModel.ft_id_gln)}");
                    if (checkGlnResult.IsSuccessStatusCode)
                    {
                        var checkGln = JsonConvert.DeserializeObject<bool>(await checkGlnResult.Content.ReadAsStringAsync());
                        if (checkGln)
                        {
                            // Each mark is a fixed prefix, a space and the raw unencoded value.
                            marks.Add("GLN " + accountModel.ft_id_gln);
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(accountModel.ft_id_tax))
                {
                    var checkTaxResult = await httpClient.GetAsync($"{HelipadUrl}api/account/datacheck/{accountModel.Id}?itemname=ft_id_tax&itemvalue={HttpUtility.UrlEncode(accountModel.ft_id_tax)}");
                    if (checkTaxResult.IsSuccessStatusCode)
                    {
                        var checkTax = JsonConvert.DeserializeObject<bool>(await checkTaxResult.Content.ReadAsStringAsync());
                        if (checkTax)
                        {
                            marks.Add("STR " + accountModel.ft_id_tax);
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(accountModel.ft_id_vat))
                {
                    var checkVatResult = await httpClient.GetAsync($"{HelipadUrl}api/account/datacheck/{accountModel.Id}?itemname=ft_id_vat&itemvalue={HttpUtility.UrlEncode(accountModel.ft_id_vat)}");
                    if (checkVatResult.IsSuccessStatusCode)
                    {
                        var checkVat = JsonConvert.DeserializeObject<bool>(await checkVatResult.Content.ReadAsStringAsync());
                        if (checkVat)
                        {
                            marks.Add("UID " + accountModel.ft_id_vat);
                        }
                    }
                }

            }
            // The list is built inside the using block, so it is still complete after the client
            // is disposed.
            return marks.ToArray();
        }

        /// <summary>
        /// Sends the unit as UTF-8 JSON. The response body must be a JSON-quoted Guid, which is
        /// returned as the new unit's id.
        /// </summary>
        public async Task<Guid> CreateSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("accountid", accountId);
                httpClient.DefaultRequestHeaders.Add("accesstoken", accessToken);
                httpClient.DefaultRequestHeaders.Add("version", "v0");

                var jsonContent = new StringContent(JsonConvert.SerializeObject(scu), Encoding.UTF8, "application/json");
                var url = HelipadUrl + "api/signaturcreationunitat";

                var result = await httpClient.PostAsync(url, jsonContent);
                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Guid>(await result.Content.ReadAsStringAsync());
                }
                else
                {
                    var message = "Error response " + result.StatusCode + " from " + HelipadUrl;
                    if (Application.Current.Resources.Contains("messagefailedhttp"))
                    {
                        message = string.Format(Application.Current.Resources["messagefailedhttp"].ToString(), result.StatusCode, HelipadUrl);
                    }
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Uses PUT on the same address as create. The only value ever returned is true; every
        /// non-success status throws instead.
        /// </summary>
        public async Task<bool> UpdateSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("accountid", accountId);
                httpClient.DefaultRequestHeaders.Add("accesstoken", accessToken);
                httpClient.DefaultRequestHeaders.Add("version", "v0");

                var jsonContent = new StringContent(JsonConvert.SerializeObject(scu), Encoding.UTF8, "application/json");
                var url = HelipadUrl + "api/signaturcreationunitat";

                var result = await httpClient.PutAsync(url, jsonContent);
                if (result.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    var message = "Error response " + result.StatusCode + " from " + HelipadUrl;
                    if (Application.Current.Resources.Contains("messagefailedhttp"))
                    {
                        message = string.Format(Application.Current.Resources["messagefailedhttp"].ToString(), result.StatusCode, HelipadUrl);
                    }
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// A blank package name leaves out the query, so the request asks for the units without a
        /// package filter. Otherwise the name is URL-encoded into "packagename".
        /// </summary>
        public async Task<SignaturCreationUnitATModel[]> GetSignaturCreationUnitATs(string packageName, string accountId, string accessToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("accountid", accountId);
                httpClient.DefaultRequestHeaders.Add("accesstoken", accessToken);
                httpClient.DefaultRequestHeaders.Add("version", "v0");

                var url = HelipadUrl + "api/signaturcreationunitat";
                if (!string.IsNullOrWhiteSpace(packageName))
                {
                    url = url + "?packagename=" + System.Web.HttpUtility.UrlEncode(packageName);
                }

                var result = await httpClient.GetAsync(url);
                if (result.IsSuccessStatusCode)
                {
                    // The array is exactly what the server's JSON holds and can be empty.
                    return JsonConvert.DeserializeObject<SignaturCreationUnitATModel[]>(await result.Content.ReadAsStringAsync());
                }
                else
                {
                    var message = "Error response " + result.StatusCode + " from " + HelipadUrl;
                    if (Application.Current.Resources.Contains("messagefailedhttp"))
                    {
                        message = string.Format(Application.Current.Resources["messagefailedhttp"].ToString(), result.StatusCode, HelipadUrl);
                    }
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Serializing a string produces a JSON string literal, so the body is the template in
        /// quotes with escapes, not its raw text. For example, {"a":1} is sent as "{\"a\":1}". Each
        /// dictionary entry becomes one query pair. A null dictionary makes the foreach throw
        /// before any request is sent.
        /// </summary>
        public async Task<NewCashBoxModel> CreateCashBox(string template, Dictionary<string, string> parameter, string accountId, string accessToken)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("accountid", accountId);
                httpClient.DefaultRequestHeaders.Add("accesstoken", accessToken);
                httpClient.DefaultRequestHeaders.Add("version", "v0");

                var jsonContent = new StringContent(JsonConvert.SerializeObject(template), Encoding.UTF8, "application/json");

                var builder = new UriBuilder(HelipadUrl + "api/configuration");
                // ParseQueryString on an empty string gives an empty collection whose ToString
                // encodes keys and values, so callers pass them unencoded.
                var query = HttpUtility.ParseQueryString(string.Empty);
                foreach (var item in parameter)
                {
                    query.Add(item.Key, item.Value);
                }
                builder.Query = query.ToString();

                var result = await httpClient.PostAsync(builder.Uri, jsonContent);
                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<NewCashBoxModel>(await result.Content.ReadAsStringAsync());
                }
                else
                {
                    var message = "Error response " + result.StatusCode + " from " + HelipadUrl;
                    if (Application.Current.Resources.Contains("messagefailedhttp"))
                    {
                        message = string.Format(Application.Current.Resources["messagefailedhttp"].ToString(), result.StatusCode, HelipadUrl);
                    }
                    throw new Exception(message);
                }
            }
        }
    }

    /// <summary>
    /// Holds the JSON result of CreateCashBox.
    /// </summary>
    public class NewCashBoxModel
    {
        public Guid CashBoxId { get; set; }
        /// <summary>
        /// AccessToken for client
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// Configuration
        /// </summary>
        public string Configuration { get; set; }
    }

    /// <summary>
    /// Holds a signature creation unit as sent and received by the create, update and list calls.
    /// Newtonsoft maps it by property name.
    /// </summary>
    public class SignaturCreationUnitATModel
    {
        public string CertificateBase64 { get; set; }
        public Guid ftSignaturCreationUnitATId { get; set; }
        public int Mode { get; set; }
        public string SN { get; set; }
        public long TimeStamp { get; set; }
        public string Url { get; set; }
        public string ZDA { get; set; }
        public string Configuration { get; set; }
        public string Description { get; set; }
        public string PackageName { get; set; }
        public string PackageVersion { get; set; }
        public Guid PosOperatorId { get; set; }
    }
}

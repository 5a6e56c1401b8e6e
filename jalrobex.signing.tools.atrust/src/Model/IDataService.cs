/*
 * Declares the three base URLs and the asynchronous portal and configuration calls that
 * DataService implements.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace jalrobex.signing.tools.atrust.Model
{
    public interface IDataService
    {
        string PortalUrl { get; }
        string HelipadUrl { get; }
        string PackagesUrl { get; }
        /// <summary>
        /// The account id and access token in the result are the credentials that the later methods
        /// take.
        /// </summary>
        Task<AccountAccessTokenModel> GetAccessToken(string username, string password);
        Task<AccountModel> GetAccount(string accountId, string accessToken);
        Task<string[]> GetProovedAccountMarks(AccountModel accountModel, string accessToken);

        Task<Guid> CreateSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken);

        Task<bool> UpdateSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken);

        /// <summary>
        /// Throws on a failed status, as create and update do.
        /// </summary>
        Task<SignaturCreationUnitATModel[]> GetSignaturCreationUnitATs(string packageName, string accountId, string accessToken);

        Task<NewCashBoxModel> CreateCashBox(string template, Dictionary<string, string> parameter, string accountId, string accessToken);
    }
}

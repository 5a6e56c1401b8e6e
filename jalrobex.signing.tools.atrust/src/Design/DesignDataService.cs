/*
 * Stands in for the data service with fixed, empty results. Every call completes at once with a
 * default-constructed model, an empty array, an all-zero Guid or false, and the three URL
 * properties return empty strings. Nothing is sent over a network and no state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using jalrobex.signing.tools.atrust.Model;
using System.Threading.Tasks;

namespace jalrobex.signing.tools.atrust.Design
{
    public class DesignDataService : IDataService
    {
        public string HelipadUrl => string.Empty;

        public string PortalUrl => string.Empty;

        public string PackagesUrl => string.Empty;

        public Task<NewCashBoxModel> CreateCashBox(string template, Dictionary<string, string> parameter, string accountId, string accessToken)
        {
            // Returns a fresh, empty model rather than null, so code that reads its properties
            // gets nulls instead of an exception.
            return Task.FromResult(new NewCashBoxModel());
        }

        public Task<Guid> CreateSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken)
        {
            // new Guid() equals Guid.Empty, all zeros, and is not a fresh unique id.
            return Task.FromResult(new Guid());
        }

        public Task<AccountAccessTokenModel> GetAccessToken(string username, string password)
        {
            return Task.FromResult(new AccountAccessTokenModel());
        }

        public Task<AccountModel> GetAccount(string accountId, string accessToken)
        {
            return Task.FromResult(new AccountModel());
        }

        public Task<string[]> GetProovedAccountMarks(AccountModel accountModel, string accessToken)
        {
            // A zero-length array rather than null, so callers can iterate the result without a
            // null check.
            return Task.FromResult(new string[0]);
        }

        public Task<SignaturCreationUnitATModel[]> GetSignaturCreationUnitATs(string packageName, string accountId, string accessToken)
        {
            return Task.FromResult(new SignaturCreationUnitATModel[0]);
        }

        public Task<Guid> PostSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken)
        {
            return Task.FromResult(new Guid());
        }

        public Task<bool> UpdateSignaturCreationUnitAT(SignaturCreationUnitATModel scu, string accountId, string accessToken)
        {
            // Returns false without reading scu, so every update reports as not applied.
            return Task.FromResult(false);
        }
    }
}

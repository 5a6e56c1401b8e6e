/*
 * Holds the account id and access token returned by a password login.
 */
namespace jalrobex.signing.tools.atrust.Model
{
    public class AccountAccessTokenModel
    {
        public string AccountId { get; set; }

        public string AccessToken { get; set; }
    }
}

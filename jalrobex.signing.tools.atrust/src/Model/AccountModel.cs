/*
 * Carries an account's identity, postal address, map coordinates, contact channels and four ft_id_
 * identifiers as plain settable properties with no validation or change notification.
 */
using System;

namespace jalrobex.signing.tools.atrust.Model
{
    public class AccountModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Address1_PostalCode { get; set; }
        public string Address1_City { get; set; }
        public string Address1_Country { get; set; }
        public string Address1_Line1 { get; set; }
        public string Address1_Line2 { get; set; }
        public string Address1_Line3 { get; set; }
        /// <summary>
        /// Nullable, so a missing coordinate stays null instead of reading as 0.0, which is a real
        /// position.
        /// </summary>
        public double? Address1_Latitude { get; set; }
        public double? Address1_Longitude { get; set; }
        public string EMailAddress1 { get; set; }
        public string WebSiteURL { get; set; }
        public string MobilePhone { get; set; }
        public string Fax { get; set; }
        public string Telephone1 { get; set; }
        public string ft_id_fibu { get; set; }
        public string ft_id_vat { get; set; }
        public string ft_id_gln { get; set; }
        public string ft_id_tax { get; set; }
    }
}

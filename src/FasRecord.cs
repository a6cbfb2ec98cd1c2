/*
 * Credentials record delivered by the remote service and base of FasResponse; Customer is marked
 * as the entity key.
 */
using System.ComponentModel.DataAnnotations;
namespace DW2WIN
{
    public class FasRecord
    {
        [Key]
        public string Customer { get; set; } = string.Empty;
        public int CredentialID { get; set; }
        public string Url { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string ProjCode { get; set; }
        public string TrustedUser { get; set; } = string.Empty;
        public string Org { get; set; }
        public string Password { get; set; } = string.Empty;
    }
}

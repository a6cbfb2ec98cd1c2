// Stand-in for DocuWare's .NET client library (DocuWare.WebIntegration): the web client URLs,
// composed from their parts.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DocuWare.WebIntegration
{
    public enum IntegrationType { View }

    public class UserCredentials
    {
        public UserCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    public class DWIntegrationInfo
    {
        public DWIntegrationInfo(string serverUrl, string organizationId, bool useWindowsAuthentication)
        {
            ServerUrl = serverUrl;
            OrganizationId = organizationId;
        }

        internal string ServerUrl { get; }
        internal string OrganizationId { get; }
    }

    public class DWIntegrationUrlParameters
    {
        public DWIntegrationUrlParameters(IntegrationType kind)
        {
            Kind = kind;
        }

        internal IntegrationType Kind { get; }
        public Guid FileCabinetGuid { get; set; }
        public string DocId { get; set; }
        public CultureInfo Culture { get; set; }
        public UserCredentials UserCredentials { get; set; }

        internal string Query()
        {
            string query = $"p={Kind.ToString().Substring(0, 1)}&fc={FileCabinetGuid}&did={Uri.EscapeDataString(DocId ?? "")}&culture={Culture?.Name}";
            if (UserCredentials != null)
                query += $"&lc={Uri.EscapeDataString(UserCredentials.UserName)}:{Uri.EscapeDataString(UserCredentials.Password)}";
            return query;
        }
    }

    public class DWIntegrationUrl
    {
        public DWIntegrationUrl(DWIntegrationInfo info, DWIntegrationUrlParameters parameters)
        {
            Url = $"{info.ServerUrl}/Integration?orgId={info.OrganizationId}&{parameters.Query()}";
        }

        public string Url { get; }
    }

    /// <summary>The query part encrypted with the passphrase (AES, key and IV derived from it).</summary>
    public class DWIntegrationUrlEncrypted
    {
        public DWIntegrationUrlEncrypted(DWIntegrationInfo info, DWIntegrationUrlParameters parameters, string passphrase)
        {
            using var aes = Aes.Create();
            using var derive = new Rfc2898DeriveBytes(passphrase, Encoding.UTF8.GetBytes(info.OrganizationId.PadRight(8)), 1000);
            aes.Key = derive.GetBytes(32);
            aes.IV = derive.GetBytes(16);
            byte[] plain = Encoding.UTF8.GetBytes(parameters.Query());
            byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            Url = $"{info.ServerUrl}/Integration?orgId={info.OrganizationId}&ep={Uri.EscapeDataString(Convert.ToBase64String(cipher))}";
        }

        public string Url { get; }
    }
}

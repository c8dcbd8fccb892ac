/*
 * Holds the connection, token, credential and RFC settings that Client reads once in its
 * constructor and again each time it encrypts the certificate; the constructor starts every field
 * as an empty string.
 */
namespace IxreNex.SATWS.CfdiDownload
{
    public class CfdiDownloadParameter
    {
        public CfdiDownloadParameter()
        {
            this.Url = string.Empty;
            this.Token = string.Empty;
            this.PathCert = string.Empty;
            this.PathKey = string.Empty;
            this.Password = string.Empty;
            this.Rfc = string.Empty;
            this.UrlCriptoGateway = string.Empty;
        } 
        public string Url { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// Client decodes PathCert and PathKey with Convert.FromBase64String, so they must hold
        /// Base64 content; a value that is not valid Base64 makes the conversion throw.
        /// </summary>
        public string PathCert { get; set; }
        public string PathKey { get; set; }
        public string Password { get; set; }
        public string Rfc { get; set; }
        public string UrlCriptoGateway { get; set; }
    }
}

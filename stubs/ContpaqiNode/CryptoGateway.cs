// Stand-in for the ContpaqiNode.CryptoGateway.Client and .Schema packages: the crypto gateway's master key.
using System.Threading;
using System.Threading.Tasks;
using ContpaqiNode.CryptoGateway.Schema;

namespace ContpaqiNode.CryptoGateway.Schema
{
    public enum MasterKeyType
    {
        Cfdi
    }

    public class MasterKeyResponse
    {
        public string Base64Key { get; set; }
    }
}

namespace ContpaqiNode.CryptoGateway.Client
{
    public class SecretsManagementClient
    {
        private readonly string _url;

        public SecretsManagementClient(string url)
        {
            _url = url;
        }

        public Task<MasterKeyResponse> GetMasterKeyAsync(MasterKeyType type, CancellationToken? cancellationToken)
        {
            return HttpJson.SendAsync<MasterKeyResponse>(_url, "/masterkeys/" + type, null, null, cancellationToken);
        }
    }
}

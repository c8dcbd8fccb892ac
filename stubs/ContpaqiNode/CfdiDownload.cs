// Stand-in for the ContpaqiNode.CfdiDownload.Client package: the CFDI download service's clients and schema.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ContpaqiNode.CfdiDownload.Client.Schema;

namespace ContpaqiNode.CfdiDownload.Client.Schema
{
    public enum AsymmetricEncryptionAlgorithm
    {
        RSA_OAEP_SHA256
    }

    public enum RequestTypeEnum
    {
        Issued,
        Received
    }

    public class DecryptCertificateRequest
    {
        public DecryptCertificateRequest(byte[] encryptedCertificate, byte[] encryptedPrivateKey, byte[] encryptedPassword, byte[] wrappedKey, AsymmetricEncryptionAlgorithm algorithm)
        {
            EncryptedCertificate = encryptedCertificate;
            EncryptedPrivateKey = encryptedPrivateKey;
            EncryptedPassword = encryptedPassword;
            WrappedKey = wrappedKey;
            Algorithm = algorithm;
        }

        public byte[] EncryptedCertificate { get; }
        public byte[] EncryptedPrivateKey { get; }
        public byte[] EncryptedPassword { get; }
        public byte[] WrappedKey { get; }
        public AsymmetricEncryptionAlgorithm Algorithm { get; }
    }

    public class DownloadRequest
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public Guid? InstanceID { get; set; }
        public string RFC { get; set; }
        public RequestTypeEnum Type { get; set; }
    }

    public class PackagesResponse
    {
        public List<string> CfdiURLs { get; set; }
        public List<string> MetadataURLs { get; set; }
    }

    public class RequestStatus
    {
        public Guid RequestID { get; set; }
        public int StatusID { get; set; }
        public string Status { get; set; }
        public string Errormessage { get; set; }
    }
}

namespace ContpaqiNode.CfdiDownload.Client
{
    public class MassiveDownloadClient
    {
        private readonly string _url;
        private readonly string _token;

        public MassiveDownloadClient(string url, string token)
        {
            _url = url;
            _token = token;
        }

        public Task<Guid> RequestDownloadAsync(DecryptCertificateRequest certificate, DownloadRequest request, CancellationToken? cancellationToken)
        {
            return HttpJson.SendAsync<Guid>(_url, "/requests", _token, new { Certificate = certificate, Request = request }, cancellationToken);
        }

        public Task<PackagesResponse> GetAllAsync(DecryptCertificateRequest certificate, Guid requestId, CancellationToken? cancellationToken)
        {
            return HttpJson.SendAsync<PackagesResponse>(_url, "/requests/" + requestId + "/packages", _token, certificate, cancellationToken);
        }
    }

    public interface IISVDownloadClient
    {
        Task<List<RequestStatus>> GetStatusAsync(List<Guid> requestIds, CancellationToken? cancellationToken);
    }

    public class ISVDownloadClient : IISVDownloadClient
    {
        private readonly string _url;
        private readonly string _token;

        public ISVDownloadClient(string url, string token)
        {
            _url = url;
            _token = token;
        }

        public Task<List<RequestStatus>> GetStatusAsync(List<Guid> requestIds, CancellationToken? cancellationToken)
        {
            return HttpJson.SendAsync<List<RequestStatus>>(_url, "/requests/status", _token, requestIds, cancellationToken);
        }
    }
}

/*
 * Submits, tracks and retrieves bulk CFDI download requests for the one RFC configured in a
 * CfdiDownloadParameter. The constructor builds two download-service clients and a secrets-gateway
 * client from that parameter, and every call reuses them. SendRequest and GetInfoRequest first
 * build an encrypted credential payload through prepareCertificate, which fetches the master key
 * again on each call. GetStatus delegates to GetStatusOfCollection, which needs no certificate.
 * Each public method blocks on its async call with .Result and rethrows any failure as a new
 * Exception carrying only ExceptionManager's message.
 */
using ContpaqiNode.CfdiDownload.Client;
using ContpaqiNode.CfdiDownload.Client.Schema;
using ContpaqiNode.CryptoGateway.Client;
using ContpaqiNode.CryptoGateway.Schema;
using ContpaqiNode.CryptoService.Common;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using IxreNex.SATWS.CfdiDownload.Utilities;
using IxreNex.SATWS.CfdiDownload.Models;

namespace IxreNex.SATWS.CfdiDownload
{
    public class Client
    {
        private MassiveDownloadClient _massiveDownloadClient;
        private IISVDownloadClient _downloadClient;
        private CfdiDownloadParameter _cfdiDownloadParameter;
        private SecretsManagementClient _secretManageClient;
        private string _token;
        public Client(CfdiDownloadParameter cdfiparameter)
        {
            _token = cdfiparameter.Token;
            _cfdiDownloadParameter = cdfiparameter;
            // Both download clients share the same URL and token. The gateway client uses its own
            // URL.
            _massiveDownloadClient = new MassiveDownloadClient(_cfdiDownloadParameter.Url, _cfdiDownloadParameter.Token);
            _secretManageClient = new SecretsManagementClient(_cfdiDownloadParameter.UrlCriptoGateway);
            _downloadClient = new ISVDownloadClient(_cfdiDownloadParameter.Url, _cfdiDownloadParameter.Token);
        }
        public Guid SendRequest(CfdiRequestConfig cfdiRequest)
        {
            try
            {
                var cert = prepareCertificate();
                // EndDate is pushed to 23:59:59 of its day, so the whole final day is included; an
                // end date at 00:00:00 becomes 23:59:59 of that same day.
                var request = new DownloadRequest
                {
                    StartDate = cfdiRequest.StartDate,
                    EndDate = cfdiRequest.EndDate.AddHours(23).AddMinutes(59).AddSeconds(59),
                    InstanceID = null,
                    RFC = _cfdiDownloadParameter.Rfc,
                    Type = (RequestTypeEnum)cfdiRequest.TypeRequest
                };
                // Task.Result wraps failures in AggregateException, so they normally reach the
                // general catch, whose handler unwraps to the innermost exception. The returned
                // Guid is the id that GetStatus and GetInfoRequest expect.
                return _massiveDownloadClient.RequestDownloadAsync(cert, request, null).Result;
            }
            catch (System.Net.WebException ex)
            {
                throw new Exception(ExceptionManager.ManageException(ex));
            }
            catch (Exception ex)
            {
                // The request is serialized to JSON so the log entry records which input failed.
                throw new Exception(ExceptionManager.ManageException(ex, Newtonsoft.Json.JsonConvert.SerializeObject(cfdiRequest)));
            }
        }

        /// <summary>
        /// Obtiene el estado en servicio
        /// </summary>
        public List<GetStatusResultDto> GetStatus(Guid IdRequest)
        {
            // Wraps the single id in a list so the batch status call can be reused.
            List<Guid> ids = new List<Guid>();
            ids.Add(IdRequest);
            return GetStatusOfCollection(ids);
        }
        public List<string> GetInfoRequest(Guid IdRequest)
        {
            try
            {
                List<string> listaInfo = new List<string>();
                var cert = prepareCertificate();
                var respuesta = _massiveDownloadClient.GetAllAsync(cert, IdRequest, null).Result;
                // CFDI URLs come first and metadata URLs follow, with nothing marking where one
                // group ends.
                listaInfo.AddRange(respuesta.CfdiURLs);
                listaInfo.AddRange(respuesta.MetadataURLs);
                return listaInfo;
            }
            catch (System.Net.WebException ex)
            {
                throw new Exception(ExceptionManager.ManageException(ex));
            }
            catch (Exception ex)
            {
                throw new Exception(ExceptionManager.ManageException(ex, Newtonsoft.Json.JsonConvert.SerializeObject(IdRequest)));
            }
        }
        public List<GetStatusResultDto> GetStatusOfCollection(List<Guid> ids)
        {
            try
            {
                var list = _downloadClient.GetStatusAsync(ids, null).Result;
                List<GetStatusResultDto> respuesta = new List<GetStatusResultDto>();
                // A null or empty service reply gives an empty list, not null.
                if (list != null && list.Any())
                {
                    respuesta = list.Select(x =>
                   new GetStatusResultDto
                   {
                       Errormessage = x.Errormessage,
                       RequestID = x.RequestID,
                       Status = x.Status,
                       StatusID = x.StatusID
                   }).ToList();
                }
                return respuesta;
            }
            catch (System.Net.WebException ex)
            {
                throw new Exception(ExceptionManager.ManageException(ex));
            }
            catch (Exception ex)
            {
                throw new Exception(ExceptionManager.ManageException(ex, Newtonsoft.Json.JsonConvert.SerializeObject(ids)));
            }
        }
        /// <summary>
        /// Cifra el certificado, la llave privada y la contraseña con una llave de sesión envuelta con la llave maestra
        /// </summary>
        private DecryptCertificateRequest prepareCertificate()
        {
            // The master key is fetched on every call, with no caching.
            var masterKeyResponse = _secretManageClient.GetMasterKeyAsync(MasterKeyType.Cfdi, null).Result;
            var masterKey = KeyConversionMethods.PublicKeyFromBase64(masterKeyResponse.Base64Key);
            var certificado = Convert.FromBase64String(_cfdiDownloadParameter.PathCert);
            var key = Convert.FromBase64String(_cfdiDownloadParameter.PathKey);
            var password = Encoding.UTF8.GetBytes(_cfdiDownloadParameter.Password);
            var cryptoUtils = new CryptoUtils();
            // A new session key is generated per call. The same key encrypts all three secrets and
            // is then wrapped with the master public key, so only the holder of the matching
            // private key can recover them.
            var sessionKey = cryptoUtils.GenerateSessionKey(32);
            var encryptedCer = cryptoUtils.Encrypt(certificado, sessionKey, SymmetricEncryptionAlgorithm.AES, "plain text");
            var encryptedKey = cryptoUtils.Encrypt(key, sessionKey, SymmetricEncryptionAlgorithm.AES, "plain text");
            var encryptedPassword = cryptoUtils.Encrypt(password, sessionKey, SymmetricEncryptionAlgorithm.AES, "plain text");
            // Two different AsymmetricEncryptionAlgorithm enums are in scope, one per library,
            // which is why both are fully qualified here and below.
            var wrappedKey = cryptoUtils.WrapKey(sessionKey, masterKey, ContpaqiNode.CryptoService.Common.AsymmetricEncryptionAlgorithm.RSA_OAEP_SHA256);
            return new DecryptCertificateRequest(encryptedCer, encryptedKey, encryptedPassword, wrappedKey, ContpaqiNode.CfdiDownload.Client.Schema.AsymmetricEncryptionAlgorithm.RSA_OAEP_SHA256);
        }
    }
}

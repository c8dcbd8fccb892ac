// Stand-in for CONTPAQi's CFDI download service and crypto gateway: it keeps requests in memory and never asks SAT.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var token = app.Configuration["Token"];
var masterKey = RSA.Create(2048);
var requests = new ConcurrentDictionary<Guid, DownloadRequest>();

app.MapGet("/masterkeys/Cfdi", () => new { Base64Key = Convert.ToBase64String(Encoding.UTF8.GetBytes(masterKey.ToXmlString(false))) });

app.MapPost("/requests", (HttpRequest http, RequestDownload body) =>
{
    var refused = Check(http, body.Certificate);
    if (refused != null)
    {
        return refused;
    }
    if (body.Request.EndDate < body.Request.StartDate)
    {
        return Refuse("La fecha final es anterior a la fecha inicial");
    }
    var id = Guid.NewGuid();
    requests[id] = body.Request;
    return Results.Ok(id);
});

// Nothing goes to SAT here, so any stored id is reported as 3, Terminada, at once, and every other
// id as 5, Rechazada; no pending state ever appears.
app.MapPost("/requests/status", (HttpRequest http, List<Guid> ids) =>
    !Authorized(http) ? Results.Unauthorized() : Results.Ok(ids.Select(id => requests.ContainsKey(id)
        ? new RequestStatus(id, 3, "Terminada", null)
        : new RequestStatus(id, 5, "Rechazada", $"No se encontró la solicitud {id}"))));

app.MapPost("/requests/{id}/packages", (HttpRequest http, Guid id, Certificate certificate) =>
{
    var refused = Check(http, certificate);
    if (refused != null)
    {
        return refused;
    }
    if (!requests.TryGetValue(id, out var request))
    {
        return Refuse($"No se encontró la solicitud {id}");
    }
    var months = new List<string>();
    for (var month = new DateTime(request.StartDate.Year, request.StartDate.Month, 1); month <= request.EndDate.DateTime; month = month.AddMonths(1))
    {
        months.Add($"{http.Scheme}://{http.Host}/packages/{id}/{request.Type}/{month:yyyy-MM}");
    }
    return Results.Ok(new { CfdiURLs = months.Select(m => m + "/cfdi"), MetadataURLs = months.Select(m => m + "/metadata") });
});

app.Run();

bool Authorized(HttpRequest http) => http.Headers.Authorization == "Bearer " + token;

// Decrypts the e.firma with the unwrapped session key and opens its private key with the password.
IResult Check(HttpRequest http, Certificate certificate)
{
    if (!Authorized(http))
    {
        return Results.Unauthorized();
    }
    var sessionKey = masterKey.Decrypt(certificate.WrappedKey, RSAEncryptionPadding.OaepSHA256);
    X509CertificateLoader.LoadCertificate(Decrypt(certificate.EncryptedCertificate, sessionKey)).Dispose();
    try
    {
        var password = Encoding.UTF8.GetString(Decrypt(certificate.EncryptedPassword, sessionKey));
        RSA.Create().ImportEncryptedPkcs8PrivateKey(password, Decrypt(certificate.EncryptedPrivateKey, sessionKey), out _);
    }
    catch (CryptographicException)
    {
        return Refuse("La contraseña de la llave privada no es correcta");
    }
    return null;
}

static byte[] Decrypt(byte[] data, byte[] sessionKey)
{
    using var aes = Aes.Create();
    aes.Key = sessionKey;
    return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
}

static IResult Refuse(string detail) => Results.Json(new { Detail = detail }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }, statusCode: 400);

record Certificate(byte[] EncryptedCertificate, byte[] EncryptedPrivateKey, byte[] EncryptedPassword, byte[] WrappedKey);
record DownloadRequest(DateTimeOffset StartDate, DateTimeOffset EndDate, RequestType Type);
record RequestDownload(Certificate Certificate, DownloadRequest Request);
record RequestStatus(Guid RequestID, int StatusID, string Status, string Errormessage);
enum RequestType
{
    Issued,
    Received
}

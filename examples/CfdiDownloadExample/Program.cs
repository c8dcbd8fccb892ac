/*
 * Command-line example: builds a Client from environment variables, with the certificate and key
 * file contents passed as base64, and runs the command named by the first argument. request prints
 * the new id, status prints one line per id, and info prints each returned URL. An unknown command
 * prints nothing and exits 0, while any exception, a missing argument included, prints its message
 * and exits 1.
 */
using System;
using System.IO;
using System.Linq;
using IxreNex.SATWS.CfdiDownload;

var client = new Client(new CfdiDownloadParameter
{
    Url = Environment.GetEnvironmentVariable("CFDI_URL"),
    UrlCriptoGateway = Environment.GetEnvironmentVariable("CFDI_CRYPTO_URL"),
    Token = Environment.GetEnvironmentVariable("CFDI_TOKEN"),
    PathCert = Convert.ToBase64String(File.ReadAllBytes(Environment.GetEnvironmentVariable("CFDI_CER"))),
    PathKey = Convert.ToBase64String(File.ReadAllBytes(Environment.GetEnvironmentVariable("CFDI_KEY"))),
    Password = Environment.GetEnvironmentVariable("CFDI_PASSWORD"),
    Rfc = Environment.GetEnvironmentVariable("CFDI_RFC")
});
try
{
    switch (args[0])
    {
        case "request":
            Console.WriteLine(client.SendRequest(new CfdiRequestConfig { StartDate = DateTimeOffset.Parse(args[1]), EndDate = DateTimeOffset.Parse(args[2]), TypeRequest = int.Parse(args[3]) }));
            break;
        case "status":
            var ids = args.Skip(1).Select(Guid.Parse).ToList();
            // One id goes through GetStatus and several through GetStatusOfCollection, and both
            // print the same fields.
            foreach (var status in ids.Count == 1 ? client.GetStatus(ids[0]) : client.GetStatusOfCollection(ids))
            {
                Console.WriteLine($"{status.RequestID} {status.StatusID} {status.Status} {status.Errormessage}");
            }
            break;
        case "info":
            client.GetInfoRequest(Guid.Parse(args[1])).ForEach(Console.WriteLine);
            break;
    }
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}
return 0;

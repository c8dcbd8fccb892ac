/*
 * Status entry for one download request, copied field by field from the service reply.
 */
namespace IxreNex.SATWS.CfdiDownload.Models
{
    public class GetStatusResultDto
    {
        public System.Guid RequestID { get; set; }

        public int StatusID { get; set; }
        
        public string Errormessage { get; set; }
        
        public string Status { get; set; }
    }
}

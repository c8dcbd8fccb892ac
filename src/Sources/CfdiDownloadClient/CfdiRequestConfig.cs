/*
 * Date range and numeric request type passed to Client.SendRequest.
 */
using System;

namespace IxreNex.SATWS.CfdiDownload
{
    public class CfdiRequestConfig
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        /// <summary>
        /// Cast directly to RequestTypeEnum with no range check.
        /// </summary>
        public int TypeRequest { get; set; }
    }
}

/*
 * Describes a generated document for a company, client and document type over a date range, with
 * its URL, a completion flag, and the party and voucher it concerns; the three nullable id fields
 * start at 0, not null.
 */
using System;

namespace Welnovel.Models
{
    public class DocumentRequestModel
    {
        public long? documentrequestid { get; set; } = 0;
        public long? companymasterid { get; set; } = 0;
        public long? clientmasterid { get; set; } = 0;
        public long? documenttypeid { get; set; } = 0;
        public string documenturl { get; set; }
        public bool iscomplete { get; set; }
        public DateTime fromdate { get; set; }
        public DateTime todate { get; set; }

        public string documentname { get; set; }
        public string partyname { get; set; }
        public string vouchernumber { get; set; }
    }
}

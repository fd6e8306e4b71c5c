/*
 * Data shapes exchanged with the accounting-data service: financial-year lists, report payloads,
 * login, sync, company info, ratios and tax invoices. None of the classes holds logic, and with
 * default serializer naming the property names are the wire keys, which is why most are
 * lower-case. The balance sheet, profit and loss and cash-flow classes share one layout: client
 * id, financial year id, a month tag and the report as a JSON string. A payload for one of them
 * therefore deserializes into another without error.
 */
using System;

namespace Welnovel.Models
{
    // ============================================
    // FINANCIAL YEAR MODEL
    // ============================================
    public class FinancialYearModel
    {
        public int financialyearid { get; set; }
        public string yearname { get; set; }
        public string yearkey { get; set; }
        public string yearvalue { get; set; }
        /// <summary>
        /// isactive and iscurrentyear are separate flags, read independently.
        /// </summary>
        public bool isactive { get; set; }

        public DateTime createdon { get; set; }
        public int createdbyid { get; set; }

        /// <summary>
        /// Unlike the created fields these are nullable, so a year with no modification data still
        /// deserializes.
        /// </summary>
        public DateTime? modifiedon { get; set; }
        public int? modifiedbyid { get; set; }

        public bool iscurrentyear { get; set; }
        public DateTime startdate { get; set; }
        public DateTime enddate { get; set; }
    }

    /// <summary>
    /// The year list sits under data.table; errorCode is typed object, so any JSON shape for it is
    /// accepted.
    /// </summary>
    public class FinancialYearApiResponse
    {
        public bool status { get; set; }
        public string message { get; set; }
        public FinancialYearData data { get; set; }
        public object errorCode { get; set; }
    }

    public class FinancialYearData
    {
        /// <summary>
        /// Null when the response has no table key.
        /// </summary>
        public System.Collections.Generic.List<FinancialYearModel> table { get; set; }
    }

    /// <summary>
    /// Shares its name with the System.Text.Json options type, but inside this namespace the simple
    /// name binds to this plain class, which has no behaviour.
    /// </summary>
    internal class JsonSerializerOptions
    {
        public object PropertyNamingPolicy { get; set; }
        public bool WriteIndented { get; set; }
    }

    // ============================================
    // BALANCE SHEET DATA
    // ============================================
    public class BalanceSheetData
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        /// <summary>
        /// Holds the report as a string, so serializing this object writes the report as escaped
        /// JSON text inside the outer JSON.
        /// </summary>
        public string JsonDocument { get; set; }
        /// <summary>
        /// A string here, while LedgerViewModel types its month as int?.
        /// </summary>
        public string tmonth { get; set; }
    }

    // ============================================
    // CLIENT MODEL
    // ============================================
    public class ClientModel
    {
        /// <summary>
        /// The ids are int here but long in most other models, so larger ids do not fit.
        /// </summary>
        public string tallyname { get; set; }
        public int clientmasterid { get; set; }
        public int companymasterid { get; set; }
    }

    // ============================================
    // GENERIC API RESPONSE
    // ============================================
    public class HttpResultViewModel
    {
        /// <summary>
        /// With Newtonsoft, an object-typed data field receives a JObject or JArray for JSON
        /// objects and arrays; errorCode is a string here but an object in
        /// FinancialYearApiResponse.
        /// </summary>
        public bool status { get; set; }
        public string message { get; set; }
        public object data { get; set; }
        public string errorCode { get; set; }
    }

    // ============================================
    // LEDGER
    // ============================================
    public class LedgerData
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        public string parentkey { get; set; }
        public string JsonDocument { get; set; }
        public string tmonth { get; set; }
        /// <summary>
        /// Sent alongside the ledger payload as a plain flag.
        /// </summary>
        public bool profitLossItems { get; set; }
    }

    public class LedgerDocModel
    {
        public System.Collections.Generic.List<LedgerDocDetails> ledgerdocdetails { get; set; }
    }

    public class LedgerDocDetails
    {
        public long ledgerdocid { get; set; }
        public long clientmasterid { get; set; }
        public long financialyearid { get; set; }
        /// <summary>
        /// Typed object, so it accepts either a JSON string or a nested JSON structure.
        /// </summary>
        public object jsondocument { get; set; }
        public string ledgername { get; set; }
    }

    public class LedgerViewModel
    {
        public long ledgermasterid { get; set; }
        /// <summary>
        /// Starts at 0, but an explicit JSON null replaces it with null.
        /// </summary>
        public int? tmonth { get; set; } = 0;
        public string ledgername { get; set; }
        public long clientmasterid { get; set; }
        public long financialyearid { get; set; }
        public object jsondocument { get; set; }
    }

    // ============================================
    // LEDGER STATEMENT JSON DOCUMENT
    // ============================================
    public class LedgerJsonDoc
    {
        /// <summary>
        /// Dates are carried as strings, not DateTime; vouchers starts as an empty list, while
        /// balances stays null unless set.
        /// </summary>
        public string partyName { get; set; }
        public string fromDate { get; set; }
        public string toDate { get; set; }
        public LedgerBalanceDto balances { get; set; }
        public System.Collections.Generic.List<LedgerVoucherDto> vouchers { get; set; } = new System.Collections.Generic.List<LedgerVoucherDto>();
    }
    public class LedgerBalanceDto
    {
        public decimal opening { get; set; }
        public decimal closing { get; set; }
    }
    public class LedgerVoucherDto
    {
        public string date { get; set; }
        public string vouchertype { get; set; }
        public string vouchernumber { get; set; }
        public string narration { get; set; }
        /// <summary>
        /// Each voucher starts with an empty entry list, so adding entries needs no null check.
        /// </summary>
        public System.Collections.Generic.List<LedgerVoucherEntryDto> entries { get; set; } = new System.Collections.Generic.List<LedgerVoucherEntryDto>();
    }
    public class LedgerVoucherEntryDto
    {
        public string ledger { get; set; }
        public decimal amount { get; set; }
    }

    // ============================================
    // LOGIN
    // ============================================
    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class LoginResponse
    {
        /// <summary>
        /// Nullable, so a reply without status stays distinguishable from an explicit false.
        /// </summary>
        public bool? status { get; set; }
        public string message { get; set; }
        public object data { get; set; }
    }

    // ============================================
    // PROFIT & LOSS DATA
    // ============================================
    public class ProfitLossData
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        public string JsonDocument { get; set; }
        public string tmonth { get; set; }
    }


    // ============================================
    // TALLY COMPANY INFO
    // ============================================
    public class TallyCompanyInfo
    {
        public string Name { get; set; }
        public string MailingName { get; set; }
        public string Address { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string Pincode { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string FaxNumber { get; set; }
        public string CompanyNumber { get; set; }
        public string Email { get; set; }
        public string Website { get; set; }
        public string Pan { get; set; }
        public string Gstin { get; set; }
        public string Cin { get; set; }
        public string CurrencySymbol { get; set; }
        public string FormalName { get; set; }

        /// <summary>
        /// Not initialized, so All is null until a caller assigns a dictionary.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> All { get; set; }
    }

    // ============================================
    // TALLY RATIO VIEW MODEL
    // ============================================
    public class TallyRatioViewModel
    {
        /// <summary>
        /// Every figure defaults to 0, so a field missing from the JSON cannot be told apart from a
        /// real zero.
        /// </summary>
        public long clientmasterid { get; set; }
        public long financialyearid { get; set; }
        public decimal workingcapital { get; set; }
        public decimal cashinhand { get; set; }
        public decimal bankaccounts { get; set; }
        public decimal bankod { get; set; }
        public decimal sundrydebtors { get; set; }
        public decimal sundrydebtorsduetoday { get; set; }
        public decimal sundrycreditors { get; set; }
        public decimal sundrycreditorduetoday { get; set; }
        public decimal salesaccounts { get; set; }
        public decimal purchaseaccounts { get; set; }
        public decimal stockinhand { get; set; }
        /// <summary>
        /// Profit and loss are separate fields, not one signed figure.
        /// </summary>
        public decimal nettprofit { get; set; }
        public decimal nettloss { get; set; }
        public decimal workingcapitalturnover { get; set; }
        public decimal inventoryturnover { get; set; }
        public decimal currentratio { get; set; }
        public decimal quickratio { get; set; }
        public decimal debttoequityratio { get; set; }
        public decimal grossprofitpercent { get; set; }
        public decimal netprofitpercent { get; set; }
        public decimal operatingcostpercent { get; set; }
        public decimal receivablesturnoverdays { get; set; }
        public decimal returnoninvestmentpercent { get; set; }
        public decimal returnonworkingcapitalpercent { get; set; }
        public string tmonth { get; set; }
    }

    // ============================================
    // TAX INVOICES
    // ============================================
    public class TallyInvoiceModel
    {
        /// <summary>
        /// Null unless assigned; it is not pre-initialized like the lists in LedgerJsonDoc.
        /// </summary>
        public System.Collections.Generic.List<TallyInvoiceDetails> tallyinvoicedetails { get; set; }
    }

    public class TallyInvoiceDetails
    {
        /// <summary>
        /// invoiceid and clientmasterid start at 0, while financialyearid starts at null.
        /// </summary>
        public long? invoiceid { get; set; } = 0;
        public string invoiceno { get; set; }
        public long? clientmasterid { get; set; } = 0;
        public long? financialyearid { get; set; }
        /// <summary>
        /// A string here, while the ledger models type their documents as object.
        /// </summary>
        public string jsondocument { get; set; }
    }

    // ============================================
    // CASH FLOW / TALLY REQUEST
    // ============================================
    public class PeriodData
    {
        public string period { get; set; }
        public decimal inflow { get; set; }
        public decimal outflow { get; set; }
    }

    /// <summary>
    /// Wraps the period list under a "data" key.
    /// </summary>
    public class RootObject
    {
        public System.Collections.Generic.List<PeriodData> data { get; set; }
    }

    public class CashFlowModel
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        public string JsonDocument { get; set; }
        public string tmonth { get; set; }
    }

    public class TallyRequestModel
    {
        public string companyname { get; set; }
        public string startdate { get; set; }
        public string enddate { get; set; }
        public string tmonth { get; set; }
        public string yearstartdate { get; set; }
        public string yearenddate { get; set; }
        public int clientmasterid { get; set; }
        /// <summary>
        /// startDate differs from startdate only in case; both are separate properties and both
        /// keys appear when serialized.
        /// </summary>
        public string startDate { get; set; }

        public int financialyearid { get; set; }
        public string AmountInWords { get; set; }
    }
}

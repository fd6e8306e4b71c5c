using System;
using System.Collections.Generic;

namespace Welnovel.Models
{
    public class DocumentRequestModel
    {
        public string documenturl { get; set; }
        public bool iscomplete { get; set; }
        /// <summary>
        /// These dates are non-nullable. A JSON null throws during deserialization, and an absent
        /// key leaves DateTime.MinValue.
        /// </summary>
        public DateTime fromdate { get; set; }
        public DateTime todate { get; set; }
        public string documentname { get; set; }
        public string partyname { get; set; }
        public string vouchernumber { get; set; }
        /// <summary>
        /// The initializer yields 0 when the key is absent from the JSON. Only an explicit null in
        /// the payload leaves this null. The same rule holds for the three ids below.
        /// </summary>
        public long? documentrequestid { get; set; } = 0;
        public long? companymasterid { get; set; } = 0;
        public long? clientmasterid { get; set; } = 0;
        public long? documenttypeid { get; set; } = 0;
    }
    public class FinancialYearModel
    {
        public int financialyearid { get; set; }
        public string yearname { get; set; }
        public string yearkey { get; set; }
        public string yearvalue { get; set; }
        public bool isactive { get; set; }
        
        public DateTime createdon { get; set; }
        public int createdbyid { get; set; }
        public DateTime? modifiedon { get; set; }
        public int? modifiedbyid { get; set; }
        public bool iscurrentyear { get; set; }
        public DateTime startdate { get; set; }
        public DateTime enddate { get; set; }
    }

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
        /// Json.NET leaves this null when the data object has no "table" key, so check it before
        /// iterating.
        /// </summary>
        public List<FinancialYearModel> table { get; set; }
    }

    internal class JsonSerializerOptions
    {
        public bool WriteIndented { get; set; }
        public object PropertyNamingPolicy { get; set; }
    }
    public class BalanceSheetData
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        /// <summary>
        /// This carries an already-serialized JSON document as text, so it travels as one escaped
        /// string inside the outer payload, not as a nested object.
        /// </summary>
        public string JsonDocument { get; set; }
        public string tmonth { get; set; }
    }
    public class ClientModel
    {
        public string tallyname { get; set; }
        public int clientmasterid { get; set; }
        public int companymasterid { get; set; }
    }
    public class HttpResultViewModel
    {
        public bool status { get; set; }
        public string message { get; set; }
        public object data { get; set; }
        public string errorCode { get; set; }
    }
    public class LedgerData
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        public string parentkey { get; set; }
        /// <summary>
        /// This follows the same text-inside-JSON rule as BalanceSheetData.JsonDocument.
        /// </summary>
        public string JsonDocument { get; set; }
        public string tmonth { get; set; }
        public bool profitLossItems { get; set; }
    }

    public class LedgerDocModel
    {
        public List<LedgerDocDetails> ledgerdocdetails { get; set; }
    }

    public class LedgerDocDetails
    {
        public long ledgerdocid { get; set; }
        public long clientmasterid { get; set; }
        public long financialyearid { get; set; }

        /// <summary>
        /// This is typed object, so Json.NET reads it as a JObject, JArray or primitive value
        /// rather than a typed model.
        /// </summary>
        public object jsondocument { get; set; }
        public string ledgername { get; set; }
    }
    public class LedgerViewModel
    {
        public long ledgermasterid { get; set; }
        public string ledgername { get; set; }
        /// <summary>
        /// This is int? here, while the other payload models carry tmonth as a string. A numeric
        /// string such as "4" still converts on reading, but non-numeric text makes deserialization
        /// throw.
        /// </summary>
        public int? tmonth { get; set; } = 0;
        public long clientmasterid { get; set; }
        public long financialyearid { get; set; }
        public object jsondocument { get; set; }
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
        /// The list starts empty, so callers can add entries without a null check. Json.NET's
        /// default handling adds deserialized items into this existing list.
        /// </summary>
        public List<LedgerVoucherEntryDto> entries { get; set; }
            = new List<LedgerVoucherEntryDto>();
    }

    // ✅ ACCOUNTING ENTRY
    public class LedgerVoucherEntryDto
    {
        public string ledger { get; set; }
        public decimal amount { get; set; }
    }
    // ✅ ROOT JSON
    public class LedgerJsonDoc
    {
        public string partyName { get; set; }
        public string fromDate { get; set; }
        public string toDate { get; set; }
        public LedgerBalanceDto balances { get; set; }
        /// <summary>
        /// This starts empty for the same reason as LedgerVoucherDto.entries.
        /// </summary>
        public List<LedgerVoucherDto> vouchers { get; set; }
            = new List<LedgerVoucherDto>();
    }


    public class LoginRequest
    {
        public string Username { get;set;}
        public string Password { get; set; }
    }
    public class LoginResponse
    {
        /// <summary>
        /// This is nullable, so a response without a status key reads as null rather than false.
        /// Test it with == true.
        /// </summary>
        public bool? status { get; set; }
        public string message { get; set; }
        public object data { get; set; }
    }
    public class ProfitLossData
    {
        public long ClientMasterId { get; set; }
        public long FinancialYearId { get; set; }
        public string JsonDocument { get; set; }
        public string tmonth { get; set; }
    }
    public class SyncViewModel
    {
        public long? clientmasterid { get; set; }
        public string synctype {  get; set; }
        public string versionnumber { get; set; }

        public string machinename { get; set; }
        public string osversion { get; set; }
        public string osarchitecture { get; set; }

        public string cpuname { get; set; }
        public int cpucores { get; set; }
        public long totalrammb { get; set; }

        /// <summary>
        /// totalramgb is int while totalrammb is long. They are set separately, and nothing here
        /// keeps them consistent.
        /// </summary>
        public int totalramgb { get; set; }
        public string gpuname { get; set; }
        public long gpumemorymb { get; set; }

        public string diskmodel { get; set; }
        public string disktype { get; set; }
        public long totaldiskgb { get; set; }
        public long freediskmb { get; set; }

        public string dotnetversion { get; set; }
        public string localip { get; set; }

        public string antivirusname { get; set; }
        public bool antivirusenabled { get; set; }
        public bool antivirusuptodate { get; set; }
        public string antivirusstatus { get; set; }

        public bool tallyreachable { get; set; }

        public string syncstatus { get; set; }
        public string syncerror { get; set; }

        /// <summary>
        /// Under Json.NET's default round-trip handling the DateTime kind is kept. A Local value is
        /// written with its UTC offset, and an Unspecified one is written without an offset.
        /// </summary>
        public DateTime clientlocaltime { get; set; }
    }


    
    public class TallyRatioViewModel
    {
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
    public class PeriodData
    {
        public string period { get; set; }
        public decimal inflow { get; set; }
        public decimal outflow { get; set; }
    }
    public class RootObject
    {
        /// <summary>
        /// This is null when the payload has no "data" key.
        /// </summary>
        public List<PeriodData> data { get; set; }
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
        /// This differs from startdate only in letter case. Json.NET matches a JSON key to the
        /// exact-case property before falling back to a case-insensitive match, so "startdate" and
        /// "startDate" fill separate properties, and both keys are written out.
        /// </summary>
        public string startDate { get; set; }
        public int financialyearid { get; set; }
        public string AmountInWords { get; set; }
    }
    public class TallyInvoiceModel
    {
        public List<TallyInvoiceDetails> tallyinvoicedetails { get; set; }
    }

    public class TallyInvoiceDetails
    {
        /// <summary>
        /// An absent key gives 0 for these two ids. financialyearid has no initializer, so an
        /// absent key leaves it null.
        /// </summary>
        public long? invoiceid { get; set; } = 0;
        public long? clientmasterid { get; set; } = 0;
        public string invoiceno { get; set; }
        public long? financialyearid { get; set; }
        public string jsondocument { get; set; }
    }
    public class TaxInvoiceResponse
    {
        // Identifiers
        public int? ClientMasterId { get; set; }
        public int? FinancialYearId { get; set; }

        // Voucher Info
        public string VoucherNumber { get; set; }
        public string VoucherType { get; set; }
        /// <summary>
        /// Unlike the other dates on this type, this one is non-nullable. A JSON null throws, and
        /// absence leaves DateTime.MinValue.
        /// </summary>
        public DateTime Date { get; set; }

        // Reference Info
        public string Reference { get; set; }
        public DateTime? ReferenceDate { get; set; }
        public string Narration { get; set; }

        // Party Details
        public string PartyName { get; set; }
        public string PartyGstin { get; set; }
        public string PartyState { get; set; }
        public string PartyStateCode { get; set; }
        public string PartyPincode { get; set; }
        public string PartyPan { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly assigns it. Json.NET's default
        /// settings do not use a non-public setter when reading, so this is not filled from JSON,
        /// yet it is still written out on serialization.
        /// </summary>
        public string PartyGSTIN { get; internal set; }

        // Consignee Details
        public string ConsigneeName { get; set; }
        public string ConsigneeGstin { get; set; }
        public string ConsigneeState { get; set; }
        public string ConsigneeStateCode { get; set; }
        public string ConsigneePincode { get; set; }

        // Logistics
        public string VehicleNumber { get; set; }

        public string DeliveryNote { get; set; }
        public DateTime? DeliveryNoteDate { get; set; }

        public string BuyerOrderNo { get; set; }
        public DateTime? BuyerOrderDate { get; set; }

        public string DispatchDocNo { get; set; }
        public DateTime? DispatchDocDate { get; set; }

        public string DispatchedThrough { get; set; }
        public string Destination { get; set; }
        public string BillOfLading { get; set; }
        /// <summary>
        /// This is a string, unlike the DateTime? dates around it, so no date format is enforced on
        /// its value.
        /// </summary>
        public string BillOfLadingDate { get; set; }

        // Payment & Terms
        public string TermsOfDelivery { get; set; }
        public string ModeOfPayment { get; set; }
        public string TermsOfPayment { get; set; }
        public string OtherReferences { get; set; }
        public string PlaceOfSupply { get; set; }
        public string PlaceOfSupplyStateCode { get; set; }

        // IRN & EWAY
        public string IRN { get; set; }
        public string AckNo { get; set; }
        public DateTime? AckDate { get; set; }
        public string EwayBillNo { get; set; }
        public DateTime? EwayBillDate { get; set; }

        // Amount Information
        public decimal Subtotal { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal RoundOff { get; set; }
        public string AmountInWords { get; set; }
        public string TaxAmountInWords { get; set; }

        // Related Lists
        public CompanyHeaderModel Company { get; set; }
        /// <summary>
        /// These lists start empty, so an invoice can be filled item by item without null checks.
        /// </summary>
        public List<string> PartyAddress { get; set; } = new List<string>();
        public List<string> ConsigneeAddress { get; set; } = new List<string>();
        public List<TaxInvoiceItem> Items { get; set; } = new List<TaxInvoiceItem>();
        public List<TaxInvoiceTaxLine> Taxes { get; set; } = new List<TaxInvoiceTaxLine>();
        public List<CompanyBankDetail> BankDetails { get; set; } = new List<CompanyBankDetail>();
        /// <summary>
        /// These three have internal setters, so under default settings they are not filled from
        /// JSON input, though they are serialized.
        /// </summary>
        public string PartyStateName { get; internal set; }
        public string PartyLedgerName { get; internal set; }
        public decimal Amount { get; internal set; }
    }

    public class GetHSNMasterAsync
    {
        public string Name { get; set; }
        public string Parent { get; set; }
        public string BaseUnits { get; set; }
        public string HsnCode { get; set; }
        public string HsnDesc { get; set; }
        public decimal GstRate { get; set; }
        public string Taxability { get; set; }
    }
    public class TaxInvoiceItem
    {
        public string Name { get; set; }
        public string Hsn { get; set; }
        public string HsnDescription { get; set; }
        public decimal GstRate { get; set; }
        public decimal Qty { get; set; }
        public string Uom { get; set; }
        public string BilledQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount { get; set; }

        public decimal TaxableValue { get; set; }
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }  
        /// <summary>
        /// The setter is internal, so this is not set from JSON under default settings. Qty is the
        /// settable quantity.
        /// </summary>
        public decimal Quantity { get; internal set; }
    }

    public class TaxInvoiceTaxLine
    {
        public string LedgerName { get; set; }
        public string TaxType { get; set; }      // CGST / SGST / IGST
        public decimal Rate { get; set; }
        public decimal TaxableValue { get; set; }
        public decimal Amount { get; set; }

        public string Name { get; internal set; }
    }
    public class StockItemMasterModel
    {
        public string Name { get; set; }
        public string Parent { get; set; }
        public string BaseUnits { get; set; }
        public string HsnCode { get; set; }
        public string HsnDesc { get; set; }
        public decimal GstRate { get; set; }
        public string Taxability { get; set; }
    }

    /* =========================================================
       REPOSITORY-STYLE INVOICE DATA MODELS
       ========================================================= */

    public class CompanyHeaderModel
    {
        public string Name { get; set; }
        public string MailingName { get; set; }

        public string StateName { get; set; }
        public string StateCode { get; set; }
        public string CountryName { get; set; }

        public string Pincode { get; set; }
        public string Pan { get; set; }
        public string Gstin { get; set; }
        public string Cin { get; set; }

        public string Phone { get; set; }
        public string Email { get; set; }
        public string Website { get; set; }
        /// <summary>
        /// The setter is internal, so under default settings only Gstin is filled from JSON on this
        /// type.
        /// </summary>
        public string GSTNumber { get; internal set; }

        public List<string> Address { get; set; } = new List<string>();
        public List<CompanyBankDetail> Banks { get; set; } = new List<CompanyBankDetail>();
    }
    public class CompanyBankDetail
    {
        // ================= BANK =================
        public string BankName { get; set; }

        // ================= ACCOUNT =================
        public string AccountNumber { get; set; }
        public string IfscCode { get; set; }
        public string BranchName { get; set; }
        public string LedgerName { get; set; }      // e.g. AXIS BANK
        public string ParentGroup { get; set; }     // e.g. Bank Accounts
        public string BankAccountNo { get; set; }
        public string MicrCode { get; set; }
        /// <summary>
        /// This differs from MicrCode only by case, and its internal setter keeps default Json.NET
        /// deserialization from assigning it. Both values are still serialized.
        /// </summary>
        public string MICRCode { get; internal set; }
        public string SwiftCode { get; set; }

        // ================= ACCOUNT INFO =================
        public string AccountType { get; set; }     // Savings / Current
        public string AccountHolder { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Gstin { get; set; }
        public string Pan { get; set; }
 
        // ================= BALANCE =================
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }

        // ================= DEBIT / CREDIT =================
        public string OpeningDrCr { get; set; }     // Dr / Cr
        public string ClosingDrCr { get; set; }     // Dr / Cr

        // ================= ADDRESS =================
        public string PinCode { get; set; }
        public List<string> Address { get; set; } = new List<string>();
        /// <summary>
        /// These four have internal setters and are not set from JSON under default settings. They
        /// are still serialized alongside AccountHolder, IfscCode, ParentGroup and AccountNumber.
        /// </summary>
        public string AccountHolderName { get; internal set; }
        public string IFSCode { get; internal set; }
        public string Parent { get; internal set; }
        public string BankAccountNumber { get; internal set; }
    }
    /* =========================================================
        BANK BOOK ENTRY
       ========================================================= */

    public class BankBookEntry
    {
        public DateTime Date { get; set; }
        public string VoucherType { get; set; }
        public string VoucherNumber { get; set; }
        public string PartyName { get; set; }
        public string Narration { get; set; }
        public decimal Amount { get; set; }
        public string TransactionType { get; set; } // Dr / Cr
    }


    /* =========================================================
       COMPANY STATUTORY REGISTRY
       ========================================================= */

    public class CompanyStatutoryModel
    {
        // Identity
        public string Name { get; set; }
        public string MailingName { get; set; }

        // ================= GST =================
        public string Gstin { get; set; }
        public string Pan { get; set; }
        public string RegistrationType { get; set; }   // Registered / Unregistered
        public string RegistrationStatus { get; set; } // Active / Provisional
        public DateTime? GstApplicableFrom { get; set; }
        public DateTime? GstRegistrationDate { get; set; }
        public string StateName { get; set; }
        public string StateCode { get; set; }

        public string CountryName { get; set; }
        public string Cin { get; internal set; }
        public string Tan { get; internal set; }
        /// <summary>
        /// This list has no initializer and an internal setter, so it stays null unless code in
        /// this assembly assigns it. Readers must check for null.
        /// </summary>
        public List<string> Address { get; internal set; }
        public string Pincode { get; internal set; }
    }


    /* =========================================================
       COMPANY ALTERATION MODEL
       ========================================================= */

    public class CompanyAlterationModel
    {
        // ================= IDENTITY =================
        public string CompanyName { get; set; }
        public string MailingName { get; set; }

        // ================= ADDRESS =================
        public List<string> Address { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string Pincode { get; set; }

        // ================= CONTACT =================
        public string Mobile { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }

        // ================= LEGAL =================

        public string BaseCurrencySymbol { get; set; }
        public string FormalName { get; set; }
    }
    public class FinancialMonth
    {
        public int MonthNumber { get; set; }
        public string MonthName { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string YearStartDate { get; set; }
        public string YearEndDate { get; set; }
    }

    /* ================= WEB SETTINGS ================= */

    public class WebSettingResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        public List<WebSetting> Data { get; set; }
        /// <summary>
        /// This is declared as int, so a JSON null here makes deserialization throw and an absent
        /// key leaves 0. The other response types use object or string for their error code.
        /// </summary>
        public int ErrorCode { get; set; }
    }

    public class WebSetting
    {
        public int Websettingsid { get; set; }
        public string Key { get; set; }
        public string Domain { get; set; }
        /// <summary>
        /// This is typed object, so Json.NET yields a JToken subtype or a primitive, whatever shape
        /// the server sends.
        /// </summary>
        public object Keydata { get; set; }
        public string Value { get; set; }
        public string VB_VERSION { get; set; }
    }
}

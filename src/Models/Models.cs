/*
 * Declares plain data-carrying classes with public auto-properties and no behaviour: client sync
 * and status records keyed by a client id, stock item and tax invoice line shapes, company header,
 * bank, statutory and alteration details, bank book entries, financial month ranges, and a
 * response envelope wrapping a list of web settings. Nothing here validates, computes or links
 * values, so every derived figure, such as a tax amount or a unit-converted size, is whatever the
 * code filling the object puts there. A few properties have internal setters, so only code in the
 * same assembly can assign them, while outside code can still read them.
 */
using System;
using System.Collections.Generic;

namespace Welnovel.Models
{
    /// <summary>
    /// Status snapshot of one client machine; each field is set on its own, and nothing here
    /// derives one value from another.
    /// </summary>
    public class SyncViewModel
    {
        /// <summary>
        /// Nullable, so a sync record can be sent without a client id, whereas the other models
        /// here use a non-nullable long that reads as 0 when unset.
        /// </summary>
        public long? clientmasterid { get; set; }
        public string synctype {  get; set; }
        public string versionnumber { get; set; }

        public string machinename { get; set; }
        public string osversion { get; set; }
        public string osarchitecture { get; set; }

        public string cpuname { get; set; }
        public int cpucores { get; set; }
        /// <summary>
        /// Memory size is held twice, in megabytes as a long and in gigabytes as an int; the two
        /// are set separately and nothing keeps them consistent, so 16384 here and 15 in totalramgb
        /// would both be accepted.
        /// </summary>
        public long totalrammb { get; set; }

        public int totalramgb { get; set; }
        public string gpuname { get; set; }
        public long gpumemorymb { get; set; }

        public string diskmodel { get; set; }
        public string disktype { get; set; }
        /// <summary>
        /// Total disk size is in gigabytes while free space below is in megabytes, so comparing the
        /// two needs a unit conversion first.
        /// </summary>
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
        /// A non-nullable DateTime, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime clientlocaltime { get; set; }
    }
    public class UpdateClientModel
    {
        public long clientmasterid { get; set; }
        /// <summary>
        /// Despite its name, this holds a typed ClientCompanyInfo object, not a JSON string.
        /// </summary>
        public ClientCompanyInfo infojson { get; set; }
    }
    /// <summary>
    /// Carries only the client id, which is 0 when unset.
    /// </summary>
    public class VBOpenedModel
    {
        public long clientmasterid { get; set; }
    }
    public class TicketViewModel
    {
        public long clientmasterid { get; set; }
    }

    /// <summary>
    /// Although named like a method, this is a class with the same seven properties as
    /// StockItemMasterModel; the two types are unrelated, so moving data between them means copying
    /// each property.
    /// </summary>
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
        /// <summary>
        /// Quantity appears three ways: Qty as a decimal, BilledQty as text, and Quantity below,
        /// which only code in the same assembly can set; none is computed from another.
        /// </summary>
        public decimal Qty { get; set; }
        public string Uom { get; set; }
        public string BilledQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount { get; set; }

        /// <summary>
        /// These are plain stored values; the class does not check that, for instance, a taxable
        /// value of 100 at rate 18 goes with a tax amount of 18.
        /// </summary>
        public decimal TaxableValue { get; set; }
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }  
        public decimal Quantity { get; internal set; }
    }

    public class TaxInvoiceTaxLine
    {
        public string LedgerName { get; set; }
        public string TaxType { get; set; }      // CGST / SGST / IGST
        public decimal Rate { get; set; }
        public decimal TaxableValue { get; set; }
        public decimal Amount { get; set; }

        /// <summary>
        /// Name has an internal setter, so outside code can read it but cannot assign it.
        /// </summary>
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
        /// GSTNumber is a separate property from Gstin and has an internal setter; writing one
        /// leaves the other unchanged.
        /// </summary>
        public string GSTNumber { get; internal set; }

        /// <summary>
        /// Both lists start empty rather than null, so code can add address lines or banks straight
        /// away unless a caller assigns null.
        /// </summary>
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
        /// <summary>
        /// BankAccountNo here, AccountNumber above and BankAccountNumber below are three
        /// independent fields; so are IfscCode and IFSCode, MicrCode and MICRCode, AccountHolder
        /// and AccountHolderName, and ParentGroup and Parent, so a reader must know which one the
        /// filling code sets.
        /// </summary>
        public string BankAccountNo { get; set; }
        public string MicrCode { get; set; }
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
        /// <summary>
        /// Balances are decimals whose Dr or Cr side is held as text in the fields below.
        /// </summary>
        public decimal ClosingBalance { get; set; }

        // ================= DEBIT / CREDIT =================
        public string OpeningDrCr { get; set; }     // Dr / Cr
        public string ClosingDrCr { get; set; }     // Dr / Cr

        // ================= ADDRESS =================
        public string PinCode { get; set; }
        public List<string> Address { get; set; } = new List<string>();
        /// <summary>
        /// These properties have internal setters, so only code in the same assembly can assign
        /// them.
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
        /// <summary>
        /// The amount and its Dr or Cr side are stored separately, and nothing here ties the sign
        /// of Amount to TransactionType.
        /// </summary>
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
        /// <summary>
        /// Both GST dates are nullable, so a missing date stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? GstApplicableFrom { get; set; }
        public DateTime? GstRegistrationDate { get; set; }
        public string StateName { get; set; }
        public string StateCode { get; set; }

        public string CountryName { get; set; }
        public string Cin { get; internal set; }
        public string Tan { get; internal set; }
        /// <summary>
        /// Unlike CompanyHeaderModel, this Address list has no initializer and an internal setter,
        /// so it is null until code in the same assembly assigns it.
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
        /// <summary>
        /// Address is not initialized here either, so it is null unless set.
        /// </summary>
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
        /// <summary>
        /// Dates are kept as strings, so no format is enforced, and any parsing or comparison is
        /// left to the code using them.
        /// </summary>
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
        /// <summary>
        /// Data has no initializer, so a response without settings may leave it null; ErrorCode
        /// reads 0 when unset.
        /// </summary>
        public List<WebSetting> Data { get; set; }
        public int ErrorCode { get; set; }
    }

    public class WebSetting
    {
        public int Websettingsid { get; set; }
        public string Key { get; set; }
        public string Domain { get; set; }
        /// <summary>
        /// Typed as object, so Keydata can hold any value, whereas Value is typed as a string.
        /// </summary>
        public object Keydata { get; set; }
        public string Value { get; set; }
        public string VB_VERSION { get; set; }
    }
}

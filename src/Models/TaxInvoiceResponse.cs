/*
 * The invoice shape that InvoiceJson uploads: voucher header, party and consignee details,
 * dispatch and e-invoice fields, totals, item and tax lines, and company and bank data. Addresses
 * are string lists here, and InvoiceJson joins PartyAddress and ConsigneeAddress into single
 * strings in the JSON only. Every list starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace Welnovel.Models
{
    public class TaxInvoiceResponse
    {
        /// <summary>
        /// Nullable int ids, unlike the long ids used in most other models.
        /// </summary>
        public int? ClientMasterId { get; set; }
        public int? FinancialYearId { get; set; }

        public string VoucherNumber { get; set; }
        public string VoucherType { get; set; }
        /// <summary>
        /// Not nullable, so an unset date serializes as DateTime's default value.
        /// </summary>
        public DateTime Date { get; set; }
        public string Reference { get; set; }
        public DateTime? ReferenceDate { get; set; }
        public string Narration { get; set; }

        public string PartyName { get; set; }
        public string PartyGstin { get; set; }
        /// <summary>
        /// Differs from PartyGstin only in case; the setter is internal, so only this assembly
        /// assigns it, but its public getter still emits it beside PartyGstin.
        /// </summary>
        public string PartyGSTIN { get; internal set; }
        public string PartyState { get; set; }
        public string PartyStateCode { get; set; }
        public string PartyPincode { get; set; }
        public string PartyPan { get; set; }

        public List<string> PartyAddress { get; set; } = new List<string>();

        public string ConsigneeName { get; set; }
        public string ConsigneeGstin { get; set; }
        public string ConsigneeState { get; set; }
        public string ConsigneeStateCode { get; set; }
        public string ConsigneePincode { get; set; }
        public List<string> ConsigneeAddress { get; set; } = new List<string>();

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
        /// A string, while the other date fields here are DateTime?.
        /// </summary>
        public string BillOfLadingDate { get; set; }
        public string TermsOfDelivery { get; set; }
        public string ModeOfPayment { get; set; }
        public string TermsOfPayment { get; set; }
        public string OtherReferences { get; set; }
        public string PlaceOfSupply { get; set; }
        public string PlaceOfSupplyStateCode { get; set; }

        public string IRN { get; set; }
        public string AckNo { get; set; }
        public DateTime? AckDate { get; set; }
        public string EwayBillNo { get; set; }
        public DateTime? EwayBillDate { get; set; }
        /// <summary>
        /// These three have internal setters, so code outside this assembly can read them but not
        /// set them.
        /// </summary>
        public string PartyStateName { get; internal set; }
        public string PartyLedgerName { get; internal set; }
        /// <summary>
        /// Amount is kept separately from TotalAmount, and the two are set independently.
        /// </summary>
        public decimal Amount { get; internal set; }

        public decimal Subtotal { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal RoundOff { get; set; }

        public string AmountInWords { get; set; }
        public string TaxAmountInWords { get; set; }

        /// <summary>
        /// InvoiceJson reads these to set IsService and to omit zero Qty, Rate and Discount values.
        /// </summary>
        public List<TaxInvoiceItem> Items { get; set; } = new List<TaxInvoiceItem>();
        public List<TaxInvoiceTaxLine> Taxes { get; set; } = new List<TaxInvoiceTaxLine>();

        // Company master and bank details.
        public CompanyHeaderModel Company { get; set; }
        /// <summary>
        /// A top-level list; InvoiceJson flattens bank addresses only under Company.Banks, not
        /// here.
        /// </summary>
        public List<CompanyBankDetail> BankDetails { get; set; } = new List<CompanyBankDetail>();
    }

}

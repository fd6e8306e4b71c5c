/*
 * Reads tax invoices for one company out of Tally through XML export requests, and separately
 * sends finished invoices to a remote API. GetAllTaxInvoicesAsync drives the read path in a fixed
 * order: fetch the company header, merge in a separate statutory export, and fall back to bank
 * ledgers when the header has no banks. It then fetches and parses the vouchers of one type in a
 * date range, attaches the one shared company object, and fills missing HSN data from a stock item
 * master. Every Tally request passes through PostToTallyAsync, and the parsers read replies with
 * XPath helpers that fall back to attributes. CreateNewTallyInvoicesAsync is the write path,
 * wrapping parsed invoices into a payload that carries each one as JSON.
 */
using Welnovel.Models;
using Newtonsoft.Json; // NuGet: Newtonsoft.Json
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    /// <summary>
    /// Holds no instance state; the whole read path is static, and only CreateNewTallyInvoicesAsync
    /// needs an instance.
    /// </summary>
    public class TaxInvoiceService
    {
        private static readonly string TallyUrl = DatabaseConnection.TallyUrl;
        private static readonly string BaseUrl = DatabaseConnection.ApiBaseUrl;

        // -------------------------
        // ===== POST Section ======
        // -------------------------
        public async Task<bool> CreateNewTallyInvoicesAsync(List<TaxInvoiceResponse> invoices)
        {
            // A null or empty list returns false without logging. Failures while building or
            // sending are logged and rethrown instead, so a caller gets false, the API call's own
            // result, or an exception.
            if (invoices == null || invoices.Count == 0)
                return false;

            try
            {
                // Capacity is the input count, but null entries are skipped below, so the payload
                // can hold fewer rows than the input.
                var list = new List<TallyInvoiceDetails>(invoices.Count);
                foreach (var inv in invoices)
                {
                    if (inv == null) continue;
                    // The words are stored on the caller's invoice object before it is serialised
                    // a few lines down, so the JSON document carries them. The caller's list is
                    // changed as a side effect, and doing the serialisation first would send the
                    // invoice without the words.
                    inv.AmountInWords = NumberToWordsConverter.ToRupeesInWords(inv.TotalAmount, "₹", "Paise");
                    // When TotalTax is zero or less, the tax words are set to null rather than a
                    // phrase for zero.
                    inv.TaxAmountInWords = inv.TotalTax > 0 ? NumberToWordsConverter.ToRupeesInWords(inv.TotalTax, "₹", "Paise") : null;
                    // invoiceid is always 0 here. Client, voucher number and financial year are
                    // copied from the invoice, and the full invoice, words included, goes into
                    // jsondocument.
                    list.Add(new TallyInvoiceDetails
                    {
                        invoiceid = 0,
                        clientmasterid = inv.ClientMasterId,
                        invoiceno = inv.VoucherNumber,
                        financialyearid = inv.FinancialYearId,
                        jsondocument = InvoiceJson.Serialize(inv)
                    });
                }

                // Only reached when every entry was null, because each non-null entry is added
                // unconditionally above.
                if (list.Count == 0)
                {
                    LogService.Log("CreateNewTallyInvoices error: no valid invoices in list.");
                    return false;
                }

                var payload = new TallyInvoiceModel { tallyinvoicedetails = list };

                var service = new LanberoApiService();
                // The boolean from the service's CreateTaxInvoiceAsync is passed back unchanged.
                return await service.CreateTaxInvoiceAsync(payload);
            }
            catch (Exception ex)
            {
                LogService.Log("CreateNewTallyInvoices error: " + ex.Message);
                // Rethrowing with a bare throw keeps the original stack trace after the message
                // has been logged.
                throw;
            }
        }

        // -------------------------
        // ===== GET Section =======
        // -------------------------

        public static async Task<List<TaxInvoiceResponse>> GetAllTaxInvoicesAsync(
            string companyName,
            DateTime fromDate,
            DateTime toDate,
            string voucherType = "Sales")
        {
            // Declared outside the try so the catch can return whatever it holds. A failure before
            // parsing yields an empty list; a failure after parsing yields the parsed invoices
            // with enrichment only partly done.
            var invoices = new List<TaxInvoiceResponse>();
            try
            {
                // Company header (name, address, legacy GST/PAN/bank)
                string companyXml = await GetCompanyHeader(companyName);
                // ParseCompanyHeader returns null for a blank reply or one with no COMPANY
                // element. Malformed XML makes LoadXml throw, and the catch at the bottom turns
                // that into an empty result.
                CompanyHeaderModel company = ParseCompanyHeader(companyXml, companyName);
                if (company == null)
                {
                    LogService.Log($"[TaxInvoiceBulk] Company '{companyName}' not found.");
                    return invoices;
                }

                // Dedicated statutory export — carries GSTIN/CIN/PAN/TAN
                // for companies that store them under GSTDETAILS/STATUTORYDETAILS.
                CompanyStatutoryModel statutory = await GetCompanyStatutoryAsync(companyName);
                // The statutory model is null for a blank company name, a blank reply, or
                // unparsable XML; the header values are then used as they are.
                if (statutory != null)
                {
                    // Name, address, state name and state code from the statutory export only fill
                    // gaps: a non-empty header value is kept, and an address counts as empty when
                    // it is null or has no lines.
                    company.Name = string.IsNullOrEmpty(company.Name) ? statutory.Name : company.Name;
                    company.Address = (company.Address == null || company.Address.Count == 0)
                        ? statutory.Address : company.Address;
                    company.StateName = string.IsNullOrEmpty(company.StateName) ? statutory.StateName : company.StateName;
                    company.StateCode = string.IsNullOrEmpty(company.StateCode) ? statutory.StateCode : company.StateCode;
                    // GSTIN, PAN and CIN are merged the other way round: any non-null statutory
                    // value replaces the header value, which survives only when the statutory
                    // export had none. The statutory Tan is not copied onto the header.
                    company.Gstin = statutory.Gstin ?? company.Gstin;
                    company.Pan = statutory.Pan ?? company.Pan;
                    company.Cin = statutory.Cin ?? company.Cin;
                    LogService.Log($"[TaxInvoiceBulk] Statutory merged: Name={company.Name}, GSTIN={company.Gstin}, CIN={company.Cin}");
                }

                // Banks — immediate fallback to bank-type ledgers
                List<CompanyBankDetail> banks = company.Banks ?? new List<CompanyBankDetail>();
                // Bank ledgers are requested only when the header produced no bank rows. Their
                // entries replace the empty list rather than being added to it.
                if (banks.Count == 0)
                {
                    var bankLedgers = await GetAllBankLedgersAsync(companyName);
                    LogService.Log($"[TaxInvoiceBulk] Bank fallback → {bankLedgers.Count} bank(s).");
                    banks = bankLedgers;
                }
                // Written back so company.Banks is never null from here on, even when the header
                // gave null.
                company.Banks = banks;

                // All vouchers of the given type in range
                string vouchersXml = await GetAllTaxInvoicesXmlAsync(companyName, fromDate, toDate, voucherType);
                invoices = ParseAllTaxInvoiceResponses(vouchersXml);

                // Returning here skips the HSN master request entirely when the range has no
                // matching vouchers.
                if (invoices.Count == 0)
                {
                    LogService.Log($"[TaxInvoiceBulk] No {voucherType} vouchers found for {companyName}.");
                    return invoices;
                }

                // Attach the same company header to every invoice
                foreach (var inv in invoices)
                {
                    // Every invoice points at this one company object, so a change made through
                    // any invoice shows on all of them. BankDetails is reset to a fresh empty list
                    // per invoice; bank data lives only on company.Banks.
                    inv.Company = company;
                    inv.BankDetails = new List<CompanyBankDetail>();
                }

                // Resolve missing HSN codes from the stock item master
                var hsnMaster = await HsnService.GetHsnMasterAsync(companyName);
                LogService.Log($"[TaxInvoiceBulk] HSN master loaded: {hsnMaster.Count} item(s).");

                foreach (var inv in invoices)
                {
                    // Invoices built by the parser always have an Items list, so this guard
                    // matters only for lists changed elsewhere.
                    if (inv.Items == null) continue;

                    foreach (var item in inv.Items)
                    {
                        // An item counts as lacking an HSN when the value is blank, the literal
                        // text "null", or the "PENDING" marker this loop writes. An item marked on
                        // one run is therefore looked up again on the next.
                        bool hasHsn = !string.IsNullOrWhiteSpace(item.Hsn) &&
                                      !item.Hsn.Equals("null", StringComparison.OrdinalIgnoreCase) &&
                                      !item.Hsn.Equals("PENDING", StringComparison.OrdinalIgnoreCase);

                        if (!hasHsn)
                        {
                            // The lookup key is the trimmed stock item name; a null name becomes
                            // the empty string, so the lookup still runs instead of throwing.
                            string name = item.Name?.Trim() ?? string.Empty;
                            // A master entry whose HsnCode is blank counts as a miss and leads to
                            // "PENDING", just as a missing entry does.
                            if (hsnMaster.TryGetValue(name, out var master) &&
                                !string.IsNullOrWhiteSpace(master.HsnCode))
                            {
                                // On a hit, the code and description are always overwritten. Unit
                                // and rate only fill gaps: a non-blank Uom and a positive GstRate
                                // are left as they are.
                                item.Hsn = master.HsnCode;
                                item.HsnDescription = master.HsnDesc;
                                if (string.IsNullOrWhiteSpace(item.Uom))
                                    item.Uom = master.BaseUnits;
                                if (item.GstRate <= 0 && master.GstRate > 0)
                                    item.GstRate = master.GstRate;
                            }
                            else
                            {
                                // Marks the item so the invoice still carries a non-blank HSN
                                // value, and the next run retries it.
                                item.Hsn = "PENDING";
                            }
                        }
                    }
                }

                LogService.Log($"[TaxInvoiceBulk] Enriched {invoices.Count} invoice(s) for {companyName}.");
                return invoices;
            }
            catch (Exception ex)
            {
                // Only the message is logged and no exception escapes. A Tally outage therefore
                // looks to the caller like an empty range, apart from the log line and the line
                // PostToTallyAsync has already written.
                LogService.Log($"[TaxInvoiceBulk] Failed for {companyName}: {ex.Message}");
                return invoices;
            }
        }

        /// <summary>
        /// Dedicated statutory export: returns Company GSTIN / CIN / PAN / TAN / state
        /// using a TDL built on NATIVEMETHOD members of the Company object.
        /// </summary>
        public static async Task<CompanyStatutoryModel> GetCompanyStatutoryAsync(string companyName)
        {
            // A blank name returns null before any request is made.
            if (string.IsNullOrWhiteSpace(companyName))
                return null;

            // A blank or malformed reply becomes null in ParseCompanyStatutory rather than an
            // exception; only transport errors from PostToTallyAsync propagate.
            string xml = await GetCompanyStatutoryXmlAsync(companyName);
            return ParseCompanyStatutory(xml, companyName);
        }

        /// <summary>
        /// Asks Tally for the Company members needed for the statutory details:
        /// name, address list, state, PAN and the two sub-lists that carry
        /// GSTIN/CIN in most Tally setups (GSTDetails.List, StatutoryDetails.List)
        /// with a wildcard, so the parser can pull GSTREGISTRATIONNUMBER,
        /// CORINNUMBER, INCOMETAXNUMBER out of them. The response is also
        /// written to statutory_dump.xml for diagnostics.
        /// </summary>
        public static async Task<string> GetCompanyStatutoryXmlAsync(string companyName)
        {
            // Guards the request builder as well, so calling it directly with a blank name also
            // sends nothing.
            if (string.IsNullOrWhiteSpace(companyName))
                return null;

            // The company name is escaped before interpolation so that characters such as & or <
            // cannot break the envelope. HEADER ID and COLLECTION NAME carry the same string,
            // CompanyStatutoryColl.
            string requestXml = $@"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>CompanyStatutoryColl</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""CompanyStatutoryColl"">
            <TYPE>Company</TYPE>

            <NATIVEMETHOD>Name</NATIVEMETHOD>
            <NATIVEMETHOD>MailingName</NATIVEMETHOD>
            <NATIVEMETHOD>Address</NATIVEMETHOD>
            <NATIVEMETHOD>Address.List</NATIVEMETHOD>
            <NATIVEMETHOD>Address.List.*</NATIVEMETHOD>
            <NATIVEMETHOD>StateName</NATIVEMETHOD>
            <NATIVEMETHOD>StateCode</NATIVEMETHOD>
            <NATIVEMETHOD>CountryName</NATIVEMETHOD>
            <NATIVEMETHOD>PinCode</NATIVEMETHOD>
            <NATIVEMETHOD>IncomeTaxNumber</NATIVEMETHOD>

            <!-- GSTIN / CIN live under sub-lists in most Tally versions -->
            <NATIVEMETHOD>GSTRegistrationNumber</NATIVEMETHOD>
            <NATIVEMETHOD>CorporateIdentityNumber</NATIVEMETHOD>
            <NATIVEMETHOD>GSTDetails.List</NATIVEMETHOD>
            <NATIVEMETHOD>GSTDetails.List.*</NATIVEMETHOD>
            <NATIVEMETHOD>StatutoryDetails.List</NATIVEMETHOD>
            <NATIVEMETHOD>StatutoryDetails.List.*</NATIVEMETHOD>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

            // Transport errors propagate out of this method from PostToTallyAsync; only the
            // diagnostic file write below is guarded.
            string xml = await PostToTallyAsync(requestXml);

            try
            {
                // Written to the application base directory, replacing any earlier file on each
                // call. A null reply writes an empty file, and any IO error is swallowed so the
                // write cannot fail the request.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "statutory_dump.xml"), xml ?? "");
            }
            catch { /* diagnostics only */ }

            // Returns the cleaned reply, the same text written to the file.
            return xml;
        }

        /// <summary>
        /// The range is sent as yyyyMMdd static variables, and the TaxInvoiceBulkFilter formula
        /// keeps vouchers whose $VoucherTypeName equals voucherType. The type is escaped because it
        /// sits inside a quoted literal in the XML body; XML parsing turns the entities back into
        /// the original characters.
        /// </summary>
        private static async Task<string> GetAllTaxInvoicesXmlAsync(
            string companyName,
            DateTime fromDate,
            DateTime toDate,
            string voucherType)
        {
            // Uses an inline FILTER so Tally only returns the requested voucher type.
            // The filter is a $-variable comparison on VOUCHERTYPENAME which is a
            // standard, documented Tally filter expression.
            string requestXml = $@"
    <ENVELOPE>
      <HEADER>
        <VERSION>1</VERSION>
        <TALLYREQUEST>Export</TALLYREQUEST>
        <TYPE>Collection</TYPE>
        <ID>TaxInvoiceBulkColl</ID>
      </HEADER>
      <BODY>
        <DESC>
          <STATICVARIABLES>
            <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
            <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
            <SVFROMDATE TYPE=""Date"">{fromDate:yyyyMMdd}</SVFROMDATE>
            <SVTODATE TYPE=""Date"">{toDate:yyyyMMdd}</SVTODATE>
          </STATICVARIABLES>
          <TDL>
            <TDLMESSAGE>
              <COLLECTION NAME=""TaxInvoiceBulkColl"">
                <TYPE>Voucher</TYPE>
                <FILTERS>TaxInvoiceBulkFilter</FILTERS>
                <FETCH>DATE,GUID,MASTERID,VOUCHERNUMBER,VOUCHERTYPENAME,
       PARTYLEDGERNAME,PARTYGSTIN,PARTYADDRESS,PARTYSTATENAME,
       CONSIGNEENAME,CONSIGNEEGSTIN,CONSIGNEEADDRESS,
       BASICBUYERADDRESS,BASICSHIPTOADDRESS,
       VEHICLENUMBER,DISPATCHDOCNO,NARRATION,REFERENCE,AMOUNT,PLACEOFSUPPLY,
       IRN,ACKNO,EWAYBILLNO,TRANSPORTDETAILS.LIST.*,
       ALLINVENTORYENTRIES.LIST.*,
       ALLINVENTORYENTRIES.LIST.GSTHSNNAME,
       ALLINVENTORYENTRIES.LIST.GSTHSNDESCRIPTION,
       ALLINVENTORYENTRIES.LIST.GSTRATE,
       ALLINVENTORYENTRIES.LIST.HSNCODE,
       ALLINVENTORYENTRIES.LIST.BASEUNITS,
       ALLLEDGERENTRIES.LIST.*</FETCH>
              </COLLECTION>
              <SYSTEM TYPE=""Formulae"" NAME=""TaxInvoiceBulkFilter"">
                $VoucherTypeName = ""{EscapeXml(voucherType)}""
              </SYSTEM>
            </TDLMESSAGE>
          </TDL>
        </DESC>
      </BODY>
    </ENVELOPE>";

            // Unlike the statutory request, this reply is not written to a file; it goes straight
            // back to ParseAllTaxInvoiceResponses.
            return await PostToTallyAsync(requestXml);
        }

        // -------------------------
        // ===== Tally HTTP ========
        // -------------------------

        public static async Task<string> GetCompanyHeader(string companyName)
        {
            // Besides the name, address and identifiers, the request asks for the BankDetails,
            // GSTDetails and StatutoryDetails sub-lists with wildcards, so ParseCompanyHeader can
            // read bank rows and nested GST numbers from this one reply.
            string companyXml = $@"
                <ENVELOPE>
                  <HEADER>
                    <VERSION>1</VERSION>
                    <TALLYREQUEST>Export</TALLYREQUEST>
                    <TYPE>Collection</TYPE>
                    <ID>CompanyInfo</ID>
                  </HEADER>
                  <BODY>
                    <DESC>
                      <STATICVARIABLES>
                        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                        <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
                      </STATICVARIABLES>
                      <TDL>
                        <TDLMESSAGE>
                          <COLLECTION NAME=""CompanyInfo"">
                            <TYPE>Company</TYPE>

                            <NATIVEMETHOD>Name</NATIVEMETHOD>
                            <NATIVEMETHOD>MailingName</NATIVEMETHOD>
                            <NATIVEMETHOD>Address</NATIVEMETHOD>
                            <NATIVEMETHOD>Address.List</NATIVEMETHOD>
                            <NATIVEMETHOD>Address.List.*</NATIVEMETHOD>
                            <NATIVEMETHOD>StateName</NATIVEMETHOD>
                            <NATIVEMETHOD>StateCode</NATIVEMETHOD>
                            <NATIVEMETHOD>CountryName</NATIVEMETHOD>
                            <NATIVEMETHOD>PinCode</NATIVEMETHOD>
                            <NATIVEMETHOD>IncomeTaxNumber</NATIVEMETHOD>
                            <NATIVEMETHOD>GSTRegistrationNumber</NATIVEMETHOD>
                            <NATIVEMETHOD>CorporateIdentityNumber</NATIVEMETHOD>
                            <NATIVEMETHOD>PhoneNumber</NATIVEMETHOD>
                            <NATIVEMETHOD>Email</NATIVEMETHOD>
                            <NATIVEMETHOD>Website</NATIVEMETHOD>
                            <NATIVEMETHOD>BankDetails.List</NATIVEMETHOD>
                            <NATIVEMETHOD>BankDetails.List.*</NATIVEMETHOD>
                            <NATIVEMETHOD>GSTDetails.List</NATIVEMETHOD>
                            <NATIVEMETHOD>GSTDetails.List.*</NATIVEMETHOD>
                            <NATIVEMETHOD>StatutoryDetails.List</NATIVEMETHOD>
                            <NATIVEMETHOD>StatutoryDetails.List.*</NATIVEMETHOD>
                          </COLLECTION>
                        </TDLMESSAGE>
                      </TDL>
                    </DESC>
                  </BODY>
                </ENVELOPE>";

            // Exceptions from the transport pass straight through to GetAllTaxInvoicesAsync, which
            // catches them.
            return await PostToTallyAsync(companyXml);
        }

        // Fallback: pull every ledger under "Bank Accounts" even if company-level
        // BankDetails.List came back empty. This catches banks that exist only as
        // ledgers in Tally (e.g. "AXIS BANK CC" under Bank OCC A/C) and carries
        // over bank-statement fields like ledger-name, ifsc, branch and ac-number.
        private static async Task<List<CompanyBankDetail>> GetAllBankLedgersAsync(string companyName)
        {
            // The BankLedgerFilter formula keeps ledgers whose Parent is one of four bank group
            // names. Overlapping field names such as IFSCode, IFSC and BankIFSCode are all
            // requested so that ParseBankLedgers can fall back across them.
            string xml = $@"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllBankLedgers</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <SYSTEM TYPE=""Formulae"" NAME=""BankLedgerFilter"">
            $Parent = ""Bank Accounts"" OR
            $Parent = ""Bank OD A/c""   OR
            $Parent = ""Bank O/D A/c""  OR
            $Parent = ""Bank OCC A/c""
          </SYSTEM>

          <COLLECTION NAME=""AllBankLedgers"">
            <TYPE>Ledger</TYPE>
            <FILTER>BankLedgerFilter</FILTER>

            <NATIVEMETHOD>Name</NATIVEMETHOD>
            <NATIVEMETHOD>Parent</NATIVEMETHOD>
            <NATIVEMETHOD>MailingName</NATIVEMETHOD>
            <NATIVEMETHOD>LedgerPhone</NATIVEMETHOD>
            <NATIVEMETHOD>MobileNumber</NATIVEMETHOD>
            <NATIVEMETHOD>TelephoneNumber</NATIVEMETHOD>
            <NATIVEMETHOD>Email</NATIVEMETHOD>
            <NATIVEMETHOD>ContactPersonName</NATIVEMETHOD>

            <NATIVEMETHOD>Address</NATIVEMETHOD>
            <NATIVEMETHOD>Address.List</NATIVEMETHOD>
            <NATIVEMETHOD>Address.List.*</NATIVEMETHOD>
            <NATIVEMETHOD>PinCode</NATIVEMETHOD>

            <NATIVEMETHOD>BankDetails</NATIVEMETHOD>
            <NATIVEMETHOD>BankName</NATIVEMETHOD>
            <NATIVEMETHOD>BranchName</NATIVEMETHOD>
            <NATIVEMETHOD>BankBranchName</NATIVEMETHOD>
            <NATIVEMETHOD>Branch</NATIVEMETHOD>
            <NATIVEMETHOD>IFSCode</NATIVEMETHOD>
            <NATIVEMETHOD>IFSC</NATIVEMETHOD>
            <NATIVEMETHOD>BankIFSCode</NATIVEMETHOD>
            <NATIVEMETHOD>MICRCode</NATIVEMETHOD>
            <NATIVEMETHOD>SwiftCode</NATIVEMETHOD>
            <NATIVEMETHOD>BankAccountNumber</NATIVEMETHOD>
            <NATIVEMETHOD>BankAccountHolderName</NATIVEMETHOD>
            <NATIVEMETHOD>BankAccountType</NATIVEMETHOD>

            <NATIVEMETHOD>GSTRegistrationNumber</NATIVEMETHOD>
            <NATIVEMETHOD>PartyGSTIN</NATIVEMETHOD>
            <NATIVEMETHOD>IncomeTaxNumber</NATIVEMETHOD>
            <NATIVEMETHOD>PANNumber</NATIVEMETHOD>

            <NATIVEMETHOD>OpeningBalance</NATIVEMETHOD>
            <NATIVEMETHOD>ClosingBalance</NATIVEMETHOD>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

            string response = await PostToTallyAsync(xml);
            // A blank reply gives an empty list without trying to parse it.
            if (string.IsNullOrWhiteSpace(response))
                return new List<CompanyBankDetail>();

            // ParseBankLedgers uses LoadXml without a guard, so malformed XML throws here and ends
            // up in the catch of GetAllTaxInvoicesAsync.
            return ParseBankLedgers(response);
        }

        /// <summary>
        /// Every Tally request in this class goes through here: the XML is handed to
        /// QueueTallyGateway.PostAsync, and the raw reply is run through CleanTallyXml before any
        /// parser sees it.
        /// </summary>
        private static async Task<string> PostToTallyAsync(string xml)
        {
            try
            {
                var raw = await QueueTallyGateway.PostAsync(xml);
                return CleanTallyXml(raw);
            }
            catch (Exception ex)
            {
                LogService.Log($"[Tally HTTP Error] {ex.Message}");
                // Because it rethrows after logging, a caller that also catches and logs, as
                // GetAllTaxInvoicesAsync does, records the same failure twice.
                throw;
            }
        }

        // -------------------------
        // ===== Parsing ===========
        // -------------------------
        private static CompanyHeaderModel ParseCompanyHeader(string xml, string companyName = null)
        {
            // A blank reply gives null, but malformed XML throws from LoadXml, since there is no
            // catch in this method.
            if (string.IsNullOrWhiteSpace(xml)) return null;
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);

            // Tally returns one <COMPANY> per requested collection member.
            // When companyName is supplied we pick the row whose <NAME> matches
            // it exactly (case-insensitive), falling back to any whitespace-
            // insensitive match and finally the first row.
            var companyNode = FindCompanyNode(doc, companyName);
            if (companyNode == null) return null;

            // Every field goes through GetDeepInnerText, so the first matching element anywhere
            // under the company node wins, including one nested inside a sub-list.
            var model = new CompanyHeaderModel
            {
                Name = GetDeepInnerText(companyNode, "NAME"),
                MailingName = GetDeepInnerText(companyNode, "MAILINGNAME"),
                Address = GetAddressLines(companyNode),
                StateName = GetDeepInnerText(companyNode, "STATENAME"),
                StateCode = GetDeepInnerText(companyNode, "STATECODE"),
                CountryName = GetDeepInnerText(companyNode, "COUNTRYNAME"),
                Pincode = GetDeepInnerText(companyNode, "PINCODE"),

                // Tally stores these in different groups depending on region/version.
                Gstin = GetDeepInnerText(companyNode, "GSTREGISTRATIONNUMBER")
                     ?? GetDeepInnerText(companyNode, "GSTIN")
                     ?? GetDeepInnerText(companyNode, "GSTDETAILS.LIST/GSTREGISTRATIONNUMBER")
                     ?? GetDeepInnerText(companyNode, "GSTDETAILS.LIST/GSTIN"),
                GSTNumber = GetDeepInnerText(companyNode, "GSTREGISTRATIONNUMBER")
                     ?? GetDeepInnerText(companyNode, "GSTIN")
                     ?? GetDeepInnerText(companyNode, "GSTDETAILS.LIST/GSTREGISTRATIONNUMBER"),
                Pan = GetDeepInnerText(companyNode, "INCOMETAXNUMBER")
                     ?? GetDeepInnerText(companyNode, "PAN"),
                Cin = GetDeepInnerText(companyNode, "CORPORATEIDENTITYNUMBER")
                     ?? GetDeepInnerText(companyNode, "CINNUMBER")
                     ?? GetDeepInnerText(companyNode, "CIN"),

                Phone = GetDeepInnerText(companyNode, "PHONENUMBER"),
                Email = GetDeepInnerText(companyNode, "EMAIL"),
                Website = GetDeepInnerText(companyNode, "WEBSITE"),

                // Tally BANKDETAILS.LIST sub-fields (bank name, branch, IFSC, account no).
                Banks = new List<CompanyBankDetail>()
            };

            // A descendant search, so bank rows are collected from any depth below the company
            // node.
            var bankList = companyNode.SelectNodes(".//BANKDETAILS.LIST");
            if (bankList != null)
            {
                foreach (System.Xml.XmlNode b in bankList)
                {
                    string bankName = GetDeepInnerText(b, "BANKNAME");
                    // Each bank field tries its alternate element names in order; the first
                    // non-blank value wins.
                    string branch = GetDeepInnerText(b, "BRANCHNAME") ?? GetDeepInnerText(b, "BRANCH");
                    string ifsc = GetDeepInnerText(b, "IFSCODE") ?? GetDeepInnerText(b, "IFSC");
                    string accNo = GetDeepInnerText(b, "BANKACCOUNTNUMBER")
                                 ?? GetDeepInnerText(b, "BANKACCOUNTNO");
                    string accHolder = GetDeepInnerText(b, "BANKACCOUNTHOLDERNAME")
                                 ?? GetDeepInnerText(b, "ACCOUNTHOLDERNAME");
                    string accType = GetDeepInnerText(b, "BANKACCOUNTTYPE");

                    // A row is kept when at least one of bank name, account number or IFSC is
                    // non-blank; a row holding only a branch or holder name is dropped.
                    if (!string.IsNullOrWhiteSpace(bankName) ||
                        !string.IsNullOrWhiteSpace(accNo) ||
                        !string.IsNullOrWhiteSpace(ifsc))
                    {
                        // The same value goes into several property names: two IFSC names, three
                        // account number names and two holder names. Code reading any of these
                        // names gets the same value.
                        model.Banks.Add(new CompanyBankDetail
                        {
                            BankName = bankName,
                            BranchName = branch,
                            IfscCode = ifsc,
                            IFSCode = ifsc,
                            AccountNumber = accNo,
                            BankAccountNo = accNo,
                            BankAccountNumber = accNo,
                            AccountHolder = accHolder,
                            AccountHolderName = accHolder,
                            AccountType = accType
                        });
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Returns an empty list for blank input, and one entry for each LEDGER element that has a
        /// name and is not a bank group root.
        /// </summary>
        private static List<CompanyBankDetail> ParseBankLedgers(string xml)
        {
            var banks = new List<CompanyBankDetail>();
            if (string.IsNullOrWhiteSpace(xml)) return banks;

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            // Matches LEDGER elements at any depth in the reply.
            var ledgerNodes = doc.SelectNodes("//LEDGER");
            if (ledgerNodes == null) return banks;

            // These built-in ledger names are the Tally root for all bank accounts.
            // We strip those roots so only real bank-display-name ledgers are surfaced.
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Bank Accounts", "Bank OD A/c", "Bank O/D A/c", "Bank OCC A/c", "Bank OCC A/C"
            };

            foreach (System.Xml.XmlNode ledger in ledgerNodes)
            {
                string name = GetInnerText(ledger, "NAME");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The HashSet uses a case-insensitive comparer, so a ledger named like a root
                // group in any casing is skipped.
                if (roots.Contains(name)) continue;

                // The parent group is read from PARENT first, then from PARENTGROUP.
                string parent = GetInnerText(ledger, "PARENT") ?? GetInnerText(ledger, "PARENTGROUP");

                string ifsc = GetInnerText(ledger, "IFSCODE") ?? GetInnerText(ledger, "IFSC")
                            ?? GetInnerText(ledger, "BANKIFSCODE");
                string accNo = GetInnerText(ledger, "BANKACCOUNTNUMBER")
                            ?? GetInnerText(ledger, "BANKACCOUNTNO");
                // For example, a ledger named "Current A/c 001234567890" with no account number
                // field gets "001234567890". A name whose longest digit run is five digits long
                // yields no match, and the account number stays null.
                if (string.IsNullOrWhiteSpace(accNo))
                {
                    // No account number field — take the first run of 6+ digits
                    // from the ledger name instead.
                    var match = System.Text.RegularExpressions.Regex.Match(name, @"\d{6,}");
                    if (match.Success) accNo = match.Value;
                }

                string branch = GetInnerText(ledger, "BRANCHNAME")
                             ?? GetInnerText(ledger, "BANKBRANCHNAME")
                             ?? GetInnerText(ledger, "BRANCH");
                string accHolder = GetInnerText(ledger, "BANKACCOUNTHOLDERNAME")
                                ?? GetInnerText(ledger, "ACCOUNTHOLDERNAME");

                // Every named non-root ledger is added, even one with no bank fields at all; its
                // LedgerName is then the only identifying value.
                banks.Add(new CompanyBankDetail
                {
                    LedgerName = name,
                    ParentGroup = parent,
                    Parent = parent,
                    BankName = GetInnerText(ledger, "BANKNAME"),
                    BranchName = branch,
                    IfscCode = ifsc,
                    IFSCode = ifsc,
                    MicrCode = GetInnerText(ledger, "MICRCODE"),
                    MICRCode = GetInnerText(ledger, "MICRCODE"),
                    AccountNumber = accNo,
                    BankAccountNo = accNo,
                    BankAccountNumber = accNo,
                    AccountHolder = accHolder,
                    AccountHolderName = accHolder,
                    AccountType = GetInnerText(ledger, "BANKACCOUNTTYPE"),
                    Address = GetAddressLines(ledger),
                    PinCode = GetInnerText(ledger, "PINCODE"),
                    Email = GetInnerText(ledger, "EMAIL"),
                    Phone = GetInnerText(ledger, "LEDGERPHONE")
                         ?? GetInnerText(ledger, "MOBILENUMBER")
                         ?? GetInnerText(ledger, "TELEPHONENUMBER"),
                    Gstin = GetInnerText(ledger, "GSTREGISTRATIONNUMBER")
                         ?? GetInnerText(ledger, "PARTYGSTIN"),
                    Pan = GetInnerText(ledger, "PANNUMBER")
                         ?? GetInnerText(ledger, "INCOMETAXNUMBER")
                });
            }
            return banks;
        }

        /// <summary>
        /// Builds one invoice per VOUCHER element that has a voucher number. For each one it parses
        /// the header fields, the inventory lines (which give the subtotal) and the tax ledger
        /// lines (which give the tax total), then derives per-item tax figures and the grand total
        /// from those two sums.
        /// </summary>
        private static List<TaxInvoiceResponse> ParseAllTaxInvoiceResponses(string xml)
        {
            var invoices = new List<TaxInvoiceResponse>();
            if (string.IsNullOrWhiteSpace(xml)) return invoices;

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            // Matches VOUCHER elements at any depth, so nested fragments without a number are
            // dropped by the check just below.
            var voucherNodes = doc.SelectNodes("//VOUCHER");
            if (voucherNodes == null) return invoices;

            foreach (System.Xml.XmlNode voucher in voucherNodes)
            {
                string voucherNo = GetInnerText(voucher, "VOUCHERNUMBER");
                if (string.IsNullOrWhiteSpace(voucherNo)) continue; // skip non-voucher fragments

                string partyName = GetInnerText(voucher, "PARTYLEDGERNAME");
                string rawPartyGstin = GetInnerText(voucher, "PARTYGSTIN");
                // SanitizeGstin keeps only GSTIN-shaped text. Anything else, such as a word
                // describing an unregistered party, becomes null in both party GSTIN properties.
                string cleanPartyGstin = SanitizeGstin(rawPartyGstin);
                string partyState = GetInnerText(voucher, "PARTYSTATENAME");

                var invoice = new TaxInvoiceResponse
                {
                    VoucherNumber = voucherNo,
                    VoucherType = GetInnerText(voucher, "VOUCHERTYPENAME"),
                    Date = ParseTallyDate(GetInnerText(voucher, "DATE")),
                    Reference = GetInnerText(voucher, "REFERENCE"),
                    Narration = GetInnerText(voucher, "NARRATION"),
                    PlaceOfSupply = GetInnerText(voucher, "PLACEOFSUPPLY"),

                    PartyName = partyName,
                    PartyLedgerName = partyName,
                    PartyGstin = cleanPartyGstin,
                    PartyGSTIN = cleanPartyGstin,
                    PartyState = partyState,
                    PartyStateName = partyState,
                    PartyAddress = GetPartyAddressLines(voucher),

                    ConsigneeName = GetDeepInnerText(voucher, "CONSIGNEENAME")
                                 ?? GetDeepInnerText(voucher, "PARTYNAME"),
                    ConsigneeGstin = SanitizeGstin(GetDeepInnerText(voucher, "CONSIGNEEGSTIN")),

                    VehicleNumber = GetDeepInnerText(voucher, "VEHICLENUMBER")
                                 ?? GetDeepInnerText(voucher, "TRANSPORTDETAILS.LIST/VEHICLENUMBER"),
                    DispatchDocNo = GetDeepInnerText(voucher, "DISPATCHDOCNO"),

                    Amount = Math.Abs(ParseDecimal(GetInnerText(voucher, "AMOUNT"))),
                    TotalAmount = Math.Abs(ParseDecimal(GetInnerText(voucher, "AMOUNT"))),
                    Items = new List<TaxInvoiceItem>(),
                    Taxes = new List<TaxInvoiceTaxLine>()
                };

                // Example: a party GSTIN starting "27" gives state code "27". Without a usable
                // GSTIN, the trimmed PARTYSTATECODE is used, and null when that is blank too.
                invoice.PartyStateCode = DeriveStateCode(cleanPartyGstin, GetInnerText(voucher, "PARTYSTATECODE"));
                // The place-of-supply code comes only from the consignee GSTIN's first two digits;
                // without one it copies the party state code.
                invoice.PlaceOfSupplyStateCode = DeriveStateCode(invoice.ConsigneeGstin, null) ?? invoice.PartyStateCode;

                // If state wasn't given directly but a place-of-supply was, use that.
                if (string.IsNullOrEmpty(invoice.PartyState))
                    invoice.PartyState = invoice.PlaceOfSupply;

                // ---- Line items ----
                var invLines = voucher.SelectNodes("ALLINVENTORYENTRIES.LIST");
                decimal subtotal = 0m;
                if (invLines != null)
                {
                    foreach (System.Xml.XmlNode line in invLines)
                    {
                        // Unlike the voucher amount, item amounts keep their sign, and the
                        // subtotal is their plain sum.
                        decimal amt = ParseDecimal(GetInnerText(line, "AMOUNT"));
                        subtotal += amt;

                        invoice.Items.Add(new TaxInvoiceItem
                        {
                            Name = GetInnerText(line, "STOCKITEMNAME"),
                            Hsn = GetDeepInnerText(line, "GSTHSNNAME")
                               ?? GetDeepInnerText(line, "HSNCODE")
                               ?? GetDeepInnerText(line, "GSTDETAILS.LIST/HSNCODE"),
                            HsnDescription = GetDeepInnerText(line, "GSTHSNDESCRIPTION"),
                            GstRate = ParseDecimal(GetDeepInnerText(line, "GSTRATE")),
                            Uom = GetDeepInnerText(line, "BASEUNITS")
                               ?? GetDeepInnerText(line, "UOM"),

                            Qty = ParseDecimal(GetInnerText(line, "ACTUALQTY")),
                            Quantity = ParseDecimal(GetInnerText(line, "ACTUALQTY")),
                            Rate = ParseDecimal(GetInnerText(line, "RATE")),
                            Amount = amt,
                            TaxableValue = amt
                        });
                    }
                }
                invoice.Subtotal = subtotal;

                // -------------------------------------------------------
                // ---- Tax ledger lines ----
                // Do NOT rely on GstTaxClassification (Tally returns it blank).
                // Identify tax ledger lines by name: contains IGST / CGST / SGST
                // / UTGST / CESS, is not the main Sales ledger, and not a bank/party line.
                // -------------------------------------------------------
                var ledgerLines = voucher.SelectNodes("ALLLEDGERENTRIES.LIST");
                decimal taxTotal = 0m;
                if (ledgerLines != null)
                {
                    foreach (System.Xml.XmlNode line in ledgerLines)
                    {
                        string lname = GetInnerText(line, "LEDGERNAME");
                        // Taken as an absolute value, so tax lines add to taxTotal whatever their
                        // sign in Tally.
                        decimal amt = Math.Abs(ParseDecimal(GetInnerText(line, "AMOUNT")));
                        if (string.IsNullOrWhiteSpace(lname)) continue;
                        // Any ledger whose name contains "Sales" is skipped before the GST-word
                        // test runs. This applies even when the name also contains IGST, CGST,
                        // SGST, UTGST or CESS.
                        if (lname.IndexOf("Sales", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                        // The exclusion words are matched as substrings of the upper-cased name,
                        // so "Input CGST" and "CGST Payable" are skipped despite carrying a tax
                        // word. "OUTPUT" does not contain "INPUT", so output tax ledgers pass.
                        string upper = lname.ToUpperInvariant();
                        if (upper.Contains("CHALLAN") ||
                            upper.Contains("INPUT") ||
                            upper.Contains("PAYABLE") ||
                            upper.Contains("RECEIVABLE") ||
                            upper.Contains("REFUND") ||
                            upper.Contains("ITC") ||
                            upper.Contains("RCM") ||
                            upper.Contains("REVERSE CHARGE"))
                        {
                            continue;
                        }

                        if (lname.IndexOf("IGST", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            lname.IndexOf("CGST", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            lname.IndexOf("SGST", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            lname.IndexOf("UTGST", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            lname.IndexOf("CESS", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            taxTotal += amt;

                            // The order matters when a name contains several tax words: IGST is
                            // checked before CGST, then SGST, then UTGST. A line that matched only
                            // on CESS falls through to "CESS".
                            string taxType = upper.Contains("IGST") ? "IGST"
                                : upper.Contains("CGST") ? "CGST"
                                : upper.Contains("SGST") ? "SGST"
                                : upper.Contains("UTGST") ? "UTGST" : "CESS";

                            // The rate is the first number in the ledger name. "CGST @ 9%" gives 9
                            // and "IGST 12.5" gives 12.5; a name with no digits gives an empty
                            // match, which ParseDecimal turns into 0.
                            decimal rate = ParseDecimal(System.Text.RegularExpressions
                                .Regex.Match(lname, @"\d+(\.\d+)?").Value);

                            // TaxableValue on every tax line is the whole invoice subtotal, not a
                            // per-line base.
                            invoice.Taxes.Add(new TaxInvoiceTaxLine
                            {
                                Name = lname,
                                LedgerName = lname,
                                TaxType = taxType,
                                Rate = rate,
                                TaxableValue = subtotal,
                                Amount = amt
                            });
                        }
                    }
                }
                invoice.TotalTax = taxTotal;

                // ---- Backfill per-item rate/amount from the invoice totals ----
                // The effective GST% of the invoice fills missing item rates, and each
                // item's tax amount is its amount × the effective GST%.
                if (invoice.Items.Count > 0 && taxTotal > 0m && subtotal > 0m)
                {
                    // Math.Round on decimal defaults to banker's rounding, so a midpoint such as
                    // 12.345 becomes 12.34, not 12.35.
                    decimal effective = Math.Round((taxTotal / subtotal) * 100m, 2);
                    foreach (var it in invoice.Items)
                    {
                        if (it.GstRate <= 0) it.GstRate = effective;
                        it.TaxAmount = Math.Round(it.Amount * (effective / 100m), 2);
                    }
                }

                // Grand total: the voucher's own amount, which also holds round-off and other
                // ledgers; only a voucher without one gets the sum of its parts.
                if (invoice.TotalAmount == 0m)
                    invoice.TotalAmount = invoice.Subtotal + invoice.TotalTax + invoice.RoundOff;
                // Amount is resynchronised so that both properties hold the final total.
                invoice.Amount = invoice.TotalAmount;

                invoices.Add(invoice);
            }

            return invoices;
        }

        // -------------------------
        // ===== XML Helpers =======
        // -------------------------
        private static List<string> GetAddressLines(System.Xml.XmlNode parent)
        {
            var lines = new List<string>();
            if (parent == null) return lines;

            var addrList = parent.SelectNodes(".//ADDRESS.LIST/ADDRESS");
            if (addrList != null && addrList.Count > 0)
            {
                foreach (System.Xml.XmlNode a in addrList)
                    if (!string.IsNullOrWhiteSpace(a.InnerText))
                        lines.Add(a.InnerText.Trim());
            }
            else
            {
                var single = parent.SelectSingleNode(".//ADDRESS");
                if (single != null && !string.IsNullOrWhiteSpace(single.InnerText))
                    lines.Add(single.InnerText.Trim());
            }

            return lines;
        }

        /// <summary>
        /// Tries four sources in order, and the first whose node set is non-empty is used on its
        /// own. If all of that set's nodes are blank, the result is empty even when a later source
        /// holds text.
        /// </summary>
        private static List<string> GetPartyAddressLines(System.Xml.XmlNode voucher)
        {
            var lines = new List<string>();
            if (voucher == null) return lines;

            // Tally's richest source is BASICBUYERADDRESS (multi-line, typed on the ledger).
            var primary = voucher.SelectNodes(".//BASICBUYERADDRESS.LIST/BASICBUYERADDRESS");
            if (primary == null || primary.Count == 0)
                primary = voucher.SelectNodes(".//PARTYADDRESS.LIST/PARTYADDRESS");
            if (primary == null || primary.Count == 0)
                primary = voucher.SelectNodes(".//BASICBUYERADDRESS");
            if (primary == null || primary.Count == 0)
                primary = voucher.SelectNodes(".//ADDRESS.LIST/ADDRESS");

            if (primary != null)
                foreach (System.Xml.XmlNode a in primary)
                    if (!string.IsNullOrWhiteSpace(a.InnerText))
                        lines.Add(a.InnerText.Trim());

            return lines;
        }

        /// <summary>
        /// Looks for a direct child element first, using childName as a relative XPath, so the
        /// element name must match case exactly. It then tries an exact attribute on the parent,
        /// then any attribute whose name matches ignoring case. Whitespace-only values count as
        /// missing, so the result is trimmed text or null.
        /// </summary>
        private static string GetInnerText(System.Xml.XmlNode parent, string childName)
        {
            if (parent == null) return null;

            var node = parent.SelectSingleNode(childName);
            if (node != null && !string.IsNullOrWhiteSpace(node.InnerText))
                return node.InnerText.Trim();

            if (parent.Attributes != null)
            {
                var exact = parent.Attributes[childName];
                if (exact != null && !string.IsNullOrWhiteSpace(exact.Value))
                    return exact.Value.Trim();

                // Fall back to a case-insensitive attribute match.
                foreach (System.Xml.XmlAttribute attr in parent.Attributes)
                {
                    if (string.Equals(attr.Name, childName, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(attr.Value))
                        return attr.Value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Like GetInnerText, but searches recursively (descendant axis) for the element name.
        /// Used for child-list values like GSTIN nested under GSTDETAILS.LIST, which Tally
        /// emits as descendant elements of DLIST-GSTDETAILS.LIST rather than direct children.
        /// </summary>
        private static string GetDeepInnerText(System.Xml.XmlNode parent, string childName)
        {
            if (parent == null) return null;

            // Try the descendant axis first — covers GSTDETAILS.LIST, STATUTORYDETAILS.LIST, etc.
            var node = parent.SelectSingleNode(".//" + childName);
            // The first matching descendant in document order is taken. If its text is blank, the
            // search does not go on to later matches but moves to the parent's attributes.
            if (node != null && !string.IsNullOrWhiteSpace(node.InnerText))
                return node.InnerText.Trim();

            // Only the parent's own attributes are checked here, never those of descendants; a
            // path such as GSTDETAILS.LIST/GSTIN cannot match any attribute name.
            if (parent.Attributes != null)
            {
                var exact = parent.Attributes[childName];
                if (exact != null && !string.IsNullOrWhiteSpace(exact.Value))
                    return exact.Value.Trim();

                foreach (System.Xml.XmlAttribute attr in parent.Attributes)
                {
                    if (string.Equals(attr.Name, childName, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(attr.Value))
                        return attr.Value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Trims and upper-cases, then keeps only 15-character values that start with two digits
        /// and a letter; the remaining twelve characters are not checked. Example: "
        /// 27abcde1234f1z5 " becomes "27ABCDE1234F1Z5", while "URP" becomes null.
        /// </summary>
        private static string SanitizeGstin(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim().ToUpperInvariant();
            if (raw.Length == 15 && char.IsDigit(raw[0]) && char.IsDigit(raw[1]) && char.IsLetter(raw[2]))
                return raw;
            return null;
        }

        /// <summary>
        /// Returns the first two characters of a GSTIN that starts with two digits; otherwise the
        /// trimmed fallback, or null when the fallback is blank.
        /// </summary>
        private static string DeriveStateCode(string gstin, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2 &&
                char.IsDigit(gstin[0]) && char.IsDigit(gstin[1]))
            {
                return gstin.Substring(0, 2);
            }
            return string.IsNullOrWhiteSpace(fallback) ? null : fallback.Trim();
        }

        /// <summary>
        /// Keeps only the leading run of digits, '.', '-' and '+', then parses it with the
        /// invariant culture. "-1500.00" gives -1500.00 and "50.00/Nos" gives 50.00, while text
        /// starting with a letter leaves an empty string and gives 0. A missing or unparsable value
        /// is therefore indistinguishable from zero.
        /// </summary>
        private static decimal ParseDecimal(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            decimal v;
            return decimal.TryParse(
                new string(s.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-' || c == '+').ToArray()),
                NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        /// <summary>
        /// Tries yyyyMMdd exactly first, then DateTime.TryParse with the current culture. Blank or
        /// unreadable input returns default(DateTime), which is DateTime.MinValue, rather than
        /// null.
        /// </summary>
        private static DateTime ParseTallyDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return default;

            // Tally's native export format is yyyyMMdd.
            if (DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exact))
                return exact;

            return DateTime.TryParse(s, out var generic) ? generic : default;
        }

        private static string EscapeXml(string value)
        {
            // SecurityElement.Escape turns &, <, >, double quote and apostrophe into XML entities,
            // so "A & B" becomes "A &amp; B".
            return System.Security.SecurityElement.Escape(value);
        }

        // ---------------------------------------------------
        // Clean Tally XML before parsing
        // ---------------------------------------------------
        private static string CleanTallyXml(string raw)
            => TallyXml.Sanitize(raw);
        // -------------------------
        // ===== Company helpers ===
        // -------------------------

        // Locates the <COMPANY> element that belongs to the requested company,
        // since Tally's <COLLECTION NAME="CompanyInfo"> export always returns
        // a flat list but the ordering isn't guaranteed across exports.
        private static System.Xml.XmlNode FindCompanyNode(System.Xml.XmlDocument doc, string companyName)
        {
            // Drop everything but letters and digits and ignore case, so
            // "Sample  Traders Ltd" and "sample traders ltd" still compare equal.
            string Normalize(string s) =>
                new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

            // Tally's export can wrap each <COMPANY> inside a <COLLECTION> node,
            // and the DLIST flattening sometimes hides the member tags. Try every
            // reasonable path, then give up and return the first-ever company node.
            var allNodes = doc.SelectNodes("//COLLECTION/COMPANY");
            // COLLECTION/COMPANY is tried first, then COMPANY at any depth; null comes back only
            // when neither exists.
            if (allNodes == null || allNodes.Count == 0)
                allNodes = doc.SelectNodes("//COMPANY");
            if (allNodes == null || allNodes.Count == 0) return null;

            // Without a requested name, the first company node is returned with no matching at
            // all.
            if (string.IsNullOrWhiteSpace(companyName)) return allNodes[0];

            var want = Normalize(companyName);
            System.Xml.XmlNode fuzzy = null;

            foreach (System.Xml.XmlNode node in allNodes)
            {
                // Check both NATIVEMETHOD-mapped elements AND raw attributes on
                // <COMPANY> — the DLIST export puts the name where the XML-TYPE
                // serializer sits it (usually as an attribute).
                var direct = GetDeepInnerText(node, "NAME")
                           ?? (node.Attributes?["NAME"]?.Value);
                // Returns at the first node whose trimmed name equals the request, ignoring case.
                // Example: a request for "A.B. Traders" finds no exact match on a node named "AB
                // Traders", but both normalise to "abtraders", so that node is kept as the fuzzy
                // candidate.
                if (string.Equals((direct ?? "").Trim(), companyName.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                    return node;

                // Only the first fuzzy match is remembered, and it is used only when no node
                // anywhere in the list matches exactly.
                if (fuzzy == null && Normalize(direct) == want)
                    fuzzy = node;
            }
            // When nothing matches, the first node is returned, so an unknown company name still
            // yields some company's data rather than null.
            return fuzzy ?? allNodes[0];
        }

        /// <summary>
        /// Focused extractor for CompanyStatutoryModel — pulls only the native
        /// members that exist on Tally's Company object and reads the GST/CIN/TAN
        /// sub-lists that Tally actually uses to store them.
        /// </summary>
        public static CompanyStatutoryModel ParseCompanyStatutory(string xml, string companyName = null)
        {
            // Unlike ParseCompanyHeader, this parser catches malformed XML and returns null with a
            // log line, so GetCompanyStatutoryAsync never throws on a bad reply.
            if (string.IsNullOrWhiteSpace(xml)) return null;

            System.Xml.XmlDocument doc;
            try
            {
                doc = new System.Xml.XmlDocument();
                doc.LoadXml(xml);
            }
            catch (System.Xml.XmlException ex)
            {
                LogService.Log($"[CompanyStatutory] parse failed: {ex.Message}");
                return null;
            }

            var companyNode = FindCompanyNode(doc, companyName);
            if (companyNode == null)
            {
                LogService.Log("[CompanyStatutory] no <COMPANY> node in response.");
                return null;
            }

            // Because the lookup searches descendants, GSTREGISTRATIONNUMBER inside
            // GSTDETAILS.LIST is already found by the first step; later names are tried only when
            // that gives null.
            string gstin = GetDeepInnerText(companyNode, "GSTREGISTRATIONNUMBER")
                        ?? GetDeepInnerText(companyNode, "GSTIN")
                        ?? GetDeepInnerText(companyNode, "GSTDETAILS.LIST/GSTREGISTRATIONNUMBER");
            // PAN tries INCOMETAXNUMBER, then PANNumber, then PAN. Element names must match case
            // exactly, while the attribute fallback ignores case.
            string pan = GetDeepInnerText(companyNode, "INCOMETAXNUMBER")
                        ?? GetDeepInnerText(companyNode, "PANNumber")
                        ?? GetDeepInnerText(companyNode, "PAN");
            string cin = GetDeepInnerText(companyNode, "CORPORATEIDENTITYNUMBER")
                        ?? GetDeepInnerText(companyNode, "CORINNUMBER")
                        ?? GetDeepInnerText(companyNode, "CINNUMBER")
                        ?? GetDeepInnerText(companyNode, "CIN");
            string tan = GetDeepInnerText(companyNode, "TAXDEDUCTIONNUMBER")
                        ?? GetDeepInnerText(companyNode, "TANNUMBER");

            // The name falls back to a NAME attribute on the company node. Each identifier is
            // trimmed and upper-cased, and a blank one becomes null, so the merge in
            // GetAllTaxInvoicesAsync sees null and keeps the header's value.
            return new CompanyStatutoryModel
            {
                Name = GetDeepInnerText(companyNode, "NAME") ?? companyNode.Attributes?["NAME"]?.Value,
                MailingName = GetDeepInnerText(companyNode, "MAILINGNAME"),
                Address = GetAddressLines(companyNode),
                StateName = GetDeepInnerText(companyNode, "STATENAME"),
                StateCode = GetDeepInnerText(companyNode, "STATECODE"),
                CountryName = GetDeepInnerText(companyNode, "COUNTRYNAME"),
                Pincode = GetDeepInnerText(companyNode, "PINCODE"),
                Gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant(),
                Pan = string.IsNullOrWhiteSpace(pan) ? null : pan.Trim().ToUpperInvariant(),
                Cin = string.IsNullOrWhiteSpace(cin) ? null : cin.Trim().ToUpperInvariant(),
                Tan = string.IsNullOrWhiteSpace(tan) ? null : tan.Trim().ToUpperInvariant(),
            };
        }
    }
}

/*
 * A string-only record of a client company's names, address, state, country, phone numbers, email,
 * website and tax and registration numbers; with default serializer naming, the camel-case
 * property names are the exact JSON keys.
 */
namespace Welnovel.Models
{
    public class ClientCompanyInfo
    {
        public string name { get; set; }
        public string mailingName { get; set; }
        public string address { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string pincode { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
        public string faxNumber { get; set; }
        public string companyNumber { get; set; }
        public string email { get; set; }
        public string website { get; set; }
        public string pan { get; set; }
        public string gstin { get; set; }
        public string cin { get; set; }
        public string currencySymbol { get; set; }
        public string formalName { get; set; }
    }
}

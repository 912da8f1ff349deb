/*
 * Holds one named, coded attribute value, tied to its point bank through DIYPointBankId.
 */
using System;
using Newtonsoft.Json;

namespace DIYPointBankREST.Entity
{
    public class DIYPointBankAttributes
    {
        public Int32 DIYPointBankId { get; set; }
        public String AttributeName { get; set; }
        public String AttributeCode { get; set; }
        public String Value { get; set; }



    }
}

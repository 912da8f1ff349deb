/*
 * Plain record for one point bank: its name, address, and whether authentication and a certificate
 * are required; it holds no logic.
 */
using System;
using Newtonsoft.Json;

namespace DIYPointBankREST.Entity
{
    public class DIYPointBank
    {
        public Int32 DIYPointBankId { get; set; }
        public String PointBankName { get; set; }
        public String PointBankAddress { get; set; }
        public Boolean AuthenticationRequired { get; set; }
        public Boolean CertificateRequired { get; set; }
    }
}

/*
 * Checks the rules the adapter's operations rely on. Request fields are checked before any bank
 * call. Bank error codes and HTTP failures map onto platform statuses. Transport errors and
 * timeouts become statuses too. Credentials are sent to the bank but kept out of the log.
 * PointBalanceAt registers a throwaway bank at a given address, makes one PointBalance call for
 * account 1001 and returns only its status. Responder stands in for a bank with a canned answer.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace DIYPointBankREST.Tests
{
    /// <summary>The rules the operations rest on: request checks, bank errors, transport, credentials, logging.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Both the bank and the adapter are disposed when the call returns, so every status comes
        /// from a fresh bank registration. Its attributes are LocalBank's defaults plus any extra
        /// pairs.
        /// </summary>
        private static ServiceStatus PointBalanceAt(string address, params KeyValuePair<string, string>[] extraAttributes)
        {
            using (var bank = new TestBank(address, LocalBank.Attributes(extraAttributes)))
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                return adapter.PointBalance(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = "1001" })).status;
            }
        }

        private static KeyValuePair<string, string> Attribute(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>Base64 AES ciphertext under the tests' AESKey and AESIV, as the bank rows store secrets.</summary>
        private static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Convert.FromBase64String(ConfigurationManager.AppSettings["AESKey"]), Convert.FromBase64String(ConfigurationManager.AppSettings["AESIV"])))
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        [Fact]
        public void RequestChecksRefuseBeforeAnyBankCall()
        {
            // Nothing listens at this bank's address: a call would answer SUBSYTEM_EXCEPTION.
            using (var bank = new TestBank("http://127.0.0.1:1/", LocalBank.Attributes(new KeyValuePair<string, string>[0])))
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                // A whitespace-only identifier " " is refused just like the missing one on the
                // next line. Getting PARTICIPANT_ERROR instead of SUBSYTEM_EXCEPTION shows that no
                // call was attempted.
                TestHost.AssertStatus(ErrorFields.PARTICIPANT_ERROR, adapter.PointBalance(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = " " })).status);
                TestHost.AssertStatus(ErrorFields.PARTICIPANT_ERROR, adapter.AccountInfo(TestHost.Data(bank.Name, new ParticipantIdentity())).status);

                // "A-7" is not numeric, so INVALID_DATA_TYPE comes back with {RequiredFieldName}
                // filled as currentOrderId.
                var redeem = adapter.RedeemPoints(TestHost.Data(bank.Name, PointBankJobTests.Redeem("1001", 10, orderId: "A-7")));
                TestHost.AssertStatus(ErrorFields.INVALID_DATA_TYPE, redeem.status);
                Assert.Equal("currentOrderId has an invalid data type.", Assert.Single(redeem.status.DetailedMessage));

                // These options have no participantIdentity. The expected answer is still the
                // originalOrderId type error, not PARTICIPANT_ERROR.
                var returned = adapter.ReturnPoints(TestHost.Data(bank.Name, new ReturnPointsSearchOptions
                {
                    returnDetails = new ReturnDetails { returnOrderInformation = new ReturnOrderInformation { currentOrderId = "7002", originalOrderId = "x1" } }
                }));
                TestHost.AssertStatus(ErrorFields.INVALID_DATA_TYPE, returned.status);
                Assert.Equal("originalOrderId has an invalid data type.", Assert.Single(returned.status.DetailedMessage));

                var cancelled = adapter.CancelPoints(TestHost.Data(bank.Name, new CancelPointsSearchOptions
                {
                    cancelDetails = new CancelDetails { cancelOrderInformation = new ReturnOrderInformation { currentOrderId = "7003", originalOrderId = "x1" } }
                }));
                TestHost.AssertStatus(ErrorFields.INVALID_DATA_TYPE, cancelled.status);
                Assert.Equal("originalOrderId has an invalid data type.", Assert.Single(cancelled.status.DetailedMessage));
            }
        }

        /// <summary>
        /// Codes 1 and 2 map to PARTICIPANT_ERROR, and 3 and 7 both map to PAYMENT_POINTS_ERROR.
        /// Code 5 maps to FAILOVER_SUCCESS even though the body sets error to true. Any code not
        /// listed, such as 42, maps to UNKNOWN_ERROR.
        /// </summary>
        [Theory]
        [InlineData(1, ErrorFields.PARTICIPANT_ERROR)]
        [InlineData(2, ErrorFields.PARTICIPANT_ERROR)]
        [InlineData(3, ErrorFields.PAYMENT_POINTS_ERROR)]
        [InlineData(4, ErrorFields.ORDER_REQUIRED)]
        [InlineData(5, ErrorFields.FAILOVER_SUCCESS)]
        [InlineData(6, ErrorFields.PAYMENT_ERROR)]
        [InlineData(7, ErrorFields.PAYMENT_POINTS_ERROR)]
        [InlineData(99, ErrorFields.SUBSYTEM_EXCEPTION)]
        [InlineData(42, ErrorFields.UNKNOWN_ERROR)]
        public void BankErrorCodesMapOntoPlatformStatuses(int errorCode, string expected)
        {
            // The canned answer has HTTP status 200, so only the body's error flag and code decide
            // the status.
            using (var responder = new Responder(200, "{\"error\":true,\"errorCode\":" + errorCode + ",\"errorMessage\":\"bank says " + errorCode + "\"}"))
            {
                ServiceStatus status = PointBalanceAt(responder.Address);

                TestHost.AssertStatus(expected, status);
                // Whatever the mapping, the bank's errorMessage is passed through as
                // DisplayMessage.
                Assert.Equal("bank says " + errorCode, status.DisplayMessage);
            }
        }

        [Fact]
        public void NonSuccessHttpAnswersMapFromTheirBodyOrReasonPhrase()
        {
            using (var withBody = new Responder(500, "{\"error\":true,\"errorCode\":4,\"errorMessage\":\"order missing\"}"))
            using (var withoutBody = new Responder(502, null))
            {
                // The HTTP status is 500, but the JSON body is still read, and its code 4 gives
                // ORDER_REQUIRED.
                ServiceStatus fromBody = PointBalanceAt(withBody.Address);
                TestHost.AssertStatus(ErrorFields.ORDER_REQUIRED, fromBody);
                Assert.Equal("order missing", fromBody.DisplayMessage);

                // With no body to read, the status falls back to UNKNOWN_ERROR. DisplayMessage is
                // the HTTP reason phrase for 502.
                ServiceStatus fromReason = PointBalanceAt(withoutBody.Address);
                TestHost.AssertStatus(ErrorFields.UNKNOWN_ERROR, fromReason);
                Assert.Equal("Bad Gateway", fromReason.DisplayMessage);
                // Assert.Empty throws on null, so DetailedMessage must be an empty collection
                // rather than null.
                Assert.Empty(fromReason.DetailedMessage);
            }
        }

        [Fact]
        public void TransportFailuresAnswerSubsystemExceptionOrTimeout()
        {
            // Nothing listens on a free port, so the connection fails and SUBSYTEM_EXCEPTION is
            // expected.
            TestHost.AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, PointBalanceAt("http://127.0.0.1:" + LocalBank.FreePort() + "/"));

            using (var slow = new Responder(200, "{\"error\":false}", delayMilliseconds: 3000))
            {
                // For TIMEOUT to come back, the TimeOut attribute of 300 must expire before the
                // responder's 3000 ms delay ends.
                TestHost.AssertStatus(ErrorFields.TIMEOUT, PointBalanceAt(slow.Address, Attribute("TimeOut", "300")));
            }
        }

        [Fact]
        public void CredentialsReachTheBankAndStayOutOfTheLog()
        {
            // The password attribute holds Base64 ciphertext. The RequestHeader attribute holds a
            // header name and an encrypted value separated by "|".
            var credentials = new[]
            {
                Attribute("RequestBody_UserName", "adapter"),
                Attribute("RequestBody_Password", Encrypt("s3cret-pass")),
                Attribute("HasRequestHeaders", "true"),
                Attribute("RequestHeader", "X-Api-Key|" + Encrypt("local-api-key")),
            };
            // The bank is set to expect the same user name, password and header as the attributes
            // carry once decrypted.
            using (var bank = new LocalBank("adapter", "s3cret-pass", "X-Api-Key", "local-api-key", credentials))
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                PointBalanceSearchResult result = null;
                // Account 1003 has its own account password, which must also reach the bank.
                string log = TestHost.Log(() => result = adapter.PointBalance(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = "1003", accountPassword = "pin-1003" })));

                TestHost.AssertStatus(ErrorFields.SUCCESS, result.status);
                Assert.Equal("1000", result.participant.pointBalance.pointBalance);
                // The logged request shows the user name and account number as elements, but
                // neither the decrypted password nor the PIN appears anywhere in the log.
                Assert.Contains("<userName>adapter</userName>", log);
                Assert.Contains("<accountNumber>1003</accountNumber>", log);
                Assert.DoesNotContain("s3cret-pass", log);
                Assert.DoesNotContain("pin-1003", log);
            }

            // Only the password changes, and it stays encrypted, so the adapter decrypts it and
            // sends a value the bank refuses.
            credentials[1] = Attribute("RequestBody_Password", Encrypt("wrong-pass"));
            using (var bank = new LocalBank("adapter", "s3cret-pass", "X-Api-Key", "local-api-key", credentials))
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                var refused = adapter.PointBalance(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = "1003", accountPassword = "pin-1003" })).status;

                TestHost.AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, refused);
                // The bank's refusal text comes through, so the body of the unauthorised answer
                // was read and its code mapped to SUBSYTEM_EXCEPTION.
                Assert.Equal("The caller is not authorised.", refused.DisplayMessage);
            }
        }

        [Fact]
        public void CertificateRequiredWithoutAMatchingCertificateAnswersSubsystemException()
        {
            // No certificate has this subject name, while the bank demands a client certificate.
            var certificate = new[] { Attribute("Cert_SubjectName", "no-such-subject") };
            using (var bank = new LocalBank(extraAttributes: certificate, certificateRequired: true))
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                var result = adapter.PointBalance(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = "1001" }));

                // The bank demands a client certificate and the adapter presents none that
                // matches, so the call fails before any point bank answer and gives
                // SUBSYTEM_EXCEPTION.
                TestHost.AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, result.status);
            }
        }
    }
}

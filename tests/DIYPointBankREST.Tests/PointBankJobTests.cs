/*
 * Runs each point bank operation through DIYPointBankRESTService against a LocalBank, as the
 * platform would call it. Every test builds its own bank and adapter in using blocks. The balance
 * checks assume account 1001 starts at 5000 points. Results are read back through the adapter's
 * own PointBalance, so each assert sees the bank's state as the platform would see it.
 */
using System.Linq;
using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace DIYPointBankREST.Tests
{
    /// <summary>The five point bank operations against the stand-in bank, as the platform calls them.</summary>
    public class PointBankJobTests
    {
        /// <summary>
        /// The default orderId "7001" is numeric. RuleTests passes "A-7" here to get
        /// INVALID_DATA_TYPE for currentOrderId. The order total of 25.50 and invoice "INV-1" are
        /// the same for every redemption.
        /// </summary>
        internal static RedeemPointsSearchOptions Redeem(string account, long points, string orderId = "7001")
        {
            return new RedeemPointsSearchOptions
            {
                participantIdentity = new ParticipantIdentity { accountIdentifier = account },
                redemptionDetails = new RedemptionDetails
                {
                    orderInformation = new OrderInformation { currentOrderId = orderId, orderTotalAmount = 25.50m },
                    redemptionInformation = new RedemptionInformation { pointAmount = points, invoiceId = "INV-1" }
                }
            };
        }

        /// <summary>
        /// The balance comes back as a string, for example "3800". This helper expects a successful
        /// answer with a participant in it.
        /// </summary>
        internal static string Balance(IPointsBankImpl adapter, string bankName, string account)
        {
            return adapter.PointBalance(TestHost.Data(bankName, new ParticipantIdentity { accountIdentifier = account })).participant.pointBalance.pointBalance;
        }

        [Fact]
        public void PointBalanceAnswersTheAccountsBalance()
        {
            using (var bank = new LocalBank())
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                var result = adapter.PointBalance(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = "1001" }));

                TestHost.AssertStatus(ErrorFields.SUCCESS, result.status);
                Assert.Equal("5000", result.participant.pointBalance.pointBalance);
            }
        }

        [Fact]
        public void AccountInfoAnswersAccountAndContactDetails()
        {
            using (var bank = new LocalBank())
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                var result = adapter.AccountInfo(TestHost.Data(bank.Name, new ParticipantIdentity { accountIdentifier = "1001" }));

                TestHost.AssertStatus(ErrorFields.SUCCESS, result.status);
                var participant = result.participant;
                Assert.Equal("5000", participant.pointBalance.pointBalance);
                Assert.True(participant.participantConfigurations.allowRedemption);
                Assert.Equal("1001", participant.participantIdentity.accountIdentifier);
                // Assert.Equal compares the two sequences element by element, so the parameters
                // must come back in this order.
                Assert.Equal(new[] { "ProductSegment=Gold", "ProductSubSegment=Travel" },
                    participant.participantIdentity.accountParms.Select(parm => parm.parmName + "=" + parm.parmValue));
                var contact = participant.contactInformation.contactInformation;
                Assert.Equal("ada@example.org", contact.emailAddress);
                // The three name parts are joined with spaces, so this expects first name "Ada",
                // middle initial "B" and last name "Lovelace".
                Assert.Equal("Ada B Lovelace", contact.contactName.firstName + " " + contact.contactName.middleInitial + " " + contact.contactName.lastName);
                // Assert.Single fails unless exactly one address came back, and it returns that
                // address.
                var address = Assert.Single(contact.addresses);
                Assert.Equal("12 Analytical Row|London|LND|N1 7AA|GB", string.Join("|", address.addressLine1, address.city, address.stateProvince, address.postalCode, address.countryCode));
                // Concatenating an enum gives its name, so each expected entry reads like "Day
                // 555-0100". This checks both the mapped PhoneType and the number.
                Assert.Equal(new[] { PhoneType.Day + " 555-0100", PhoneType.Mobile + " 555-0199" },
                    contact.contactNumbers.Select(number => number.phoneType + " " + number.phoneNumber));
            }
        }

        [Fact]
        public void RedeemPointsTakesPointsOffAndRefusesMoreThanTheBalance()
        {
            using (var bank = new LocalBank())
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                var redeemed = adapter.RedeemPoints(TestHost.Data(bank.Name, Redeem("1001", 1200)));

                TestHost.AssertStatus(ErrorFields.SUCCESS, redeemed.status);
                Assert.False(string.IsNullOrEmpty(redeemed.transactionInformation.transactionReferenceCode));
                // 5000 - 1200 = 3800.
                Assert.Equal("3800", Balance(adapter, bank.Name, "1001"));

                // 3801 is one point more than the 3800 left, the smallest amount that must be
                // refused.
                var refused = adapter.RedeemPoints(TestHost.Data(bank.Name, Redeem("1001", 3801)));

                TestHost.AssertStatus(ErrorFields.PAYMENT_POINTS_ERROR, refused.status);
                // DisplayMessage carries the bank's own errorMessage text unchanged.
                Assert.Equal("Not enough points: the balance is 3800.", refused.status.DisplayMessage);
                // The balance is still 3800, so the refused redemption changed nothing.
                Assert.Equal("3800", Balance(adapter, bank.Name, "1001"));
            }
        }

        [Fact]
        public void ReturnPointsGivesBackPointsOfARedemption()
        {
            using (var bank = new LocalBank())
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                // Redeeming 1000 points leaves 4000. The bank's transaction reference becomes the
                // originalTransactionId of the return.
                string reference = adapter.RedeemPoints(TestHost.Data(bank.Name, Redeem("1001", 1000))).transactionInformation.transactionReferenceCode;

                var result = adapter.ReturnPoints(TestHost.Data(bank.Name, new ReturnPointsSearchOptions
                {
                    participantIdentity = new ParticipantIdentity { accountIdentifier = "1001" },
                    returnDetails = new ReturnDetails
                    {
                        returnOrderInformation = new ReturnOrderInformation { currentOrderId = "7002", originalOrderId = "7001" },
                        returnInformation = new ReturnInformation { pointAmount = 400, originalTransactionId = reference }
                    }
                }));

                TestHost.AssertStatus(ErrorFields.SUCCESS, result.status);
                // The return gets a new transaction reference of its own, not the redemption's.
                Assert.NotEqual(reference, result.transactionInformation.transactionReferenceCode);
                // 4000 + 400 returned = 4400.
                Assert.Equal("4400", Balance(adapter, bank.Name, "1001"));
            }
        }

        [Fact]
        public void CancelPointsGivesBackPointsOfARedemption()
        {
            using (var bank = new LocalBank())
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                string reference = adapter.RedeemPoints(TestHost.Data(bank.Name, Redeem("1001", 1000))).transactionInformation.transactionReferenceCode;

                var result = adapter.CancelPoints(TestHost.Data(bank.Name, new CancelPointsSearchOptions
                {
                    participantIdentity = new ParticipantIdentity { accountIdentifier = "1001" },
                    cancelDetails = new CancelDetails
                    {
                        cancelOrderInformation = new ReturnOrderInformation { currentOrderId = "7003", originalOrderId = "7001" },
                        cancelInformation = new ReturnInformation { pointAmount = 1000, originalTransactionId = reference }
                    }
                }));

                TestHost.AssertStatus(ErrorFields.SUCCESS, result.status);
                Assert.False(string.IsNullOrEmpty(result.transactionInformation.transactionReferenceCode));
                // 4000 + the full 1000 cancelled = 5000, the starting balance.
                Assert.Equal("5000", Balance(adapter, bank.Name, "1001"));
            }
        }
    }
}

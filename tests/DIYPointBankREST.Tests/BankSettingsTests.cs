/*
 * Checks that an unknown bank name, or a bank with no attribute rows, gets PROCESS_FAILURE back,
 * and that the log names which setting was null.
 */
using System.Collections.Generic;
using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace DIYPointBankREST.Tests
{
    public class BankSettingsTests
    {
        [Fact]
        public void UnknownBankNameAnswersProcessFailureWithDetail()
        {
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                PointBalanceSearchResult result = null;
                // TestHost.Log returns the text logged during the call. The test searches that
                // text, so the failure is checked both in the status and in the log.
                string log = TestHost.Log(() => result = adapter.PointBalance(TestHost.Data("no-such-bank", new ParticipantIdentity { accountIdentifier = "1001" })));

                TestHost.AssertStatus(ErrorFields.PROCESS_FAILURE, result.status);
                // The detail is PROCESS_FAILURE's template with its placeholders filled:
                // ExternalServiceCallName becomes DIYPointBankREST, ErrorCode becomes 2 and
                // ErrorDescription becomes ProcessingError.
                Assert.Equal("DIYPointBankREST failed with error 2: ProcessingError", Assert.Single(result.status.DetailedMessage));
                Assert.Contains("DIYPointBank is null", log);
            }
        }

        [Fact]
        public void BankWithoutAttributeRowsAnswersProcessFailure()
        {
            // The bank is registered with an empty attribute dictionary, and its address on port 1
            // has nothing listening.
            using (var bank = new TestBank("http://127.0.0.1:1/", new Dictionary<string, string>()))
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                RedeemPointsSearchResult result = null;
                string log = TestHost.Log(() => result = adapter.RedeemPoints(TestHost.Data(bank.Name, new RedeemPointsSearchOptions())));

                TestHost.AssertStatus(ErrorFields.PROCESS_FAILURE, result.status);
                Assert.Contains("DIYPointBankAttributes is null", log);
                // CreateEvent writes lines titled "Event <mode>". If no such line appears, the
                // adapter gave up before it started any bank call.
                Assert.DoesNotContain("Event", log);
            }
        }
    }
}

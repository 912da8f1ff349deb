/*
 * Checks that the service, used through IPointsBankImpl, answers IssuePoints with the code and
 * message of ErrorFields.NOT_IMPLEMENTED, with no bank stored for the call.
 */
using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace DIYPointBankREST.Tests
{
    public class UnimplementedOperationTests
    {
        [Fact]
        public void IssuePointsAnswersNotImplemented()
        {
            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                var result = adapter.IssuePoints(TestHost.Data("any", new IssuePointsSearchOptions()));

                TestHost.AssertStatus(ErrorFields.NOT_IMPLEMENTED, result.status);
            }
        }
    }
}

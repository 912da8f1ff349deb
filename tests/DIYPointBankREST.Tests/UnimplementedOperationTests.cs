using System;
using DIYPointBankREST;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Performance;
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
                var result = adapter.IssuePoints(new ImplementationDataObject
                {
                    MethodData = new IssuePointsSearchOptions(),
                    appData = new ApplicationData(),
                    iEvent = new MMSEvent { TransactionID = Guid.NewGuid(), ClientName = "tests" }
                });

                Assert.Equal(5, result.status.StatusCode);
                Assert.Equal("Not Implemented", result.status.StatusMessage);
            }
        }
    }
}

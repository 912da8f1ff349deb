// The host's part of the loyalty platform, and no more: application data from App.config, an
// event, the operation's MethodData read from JSON, one call through IPointsBankImpl.
using System;
using System.Configuration;
using System.Linq;
using DIYPointBankREST;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obvifen.MMS.Entities.Performance;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The first argument names an operation of IPointsBankImpl and the second is its
        /// MethodData as JSON; returns 2 on a usage error and 0 after a result is printed.
        /// </summary>
        public static int Main(string[] args)
        {
            // GetMethod returns null for an unknown name, so a wrong argument count and an unknown
            // operation both end in the usage message.
            var operation = args.Length == 2 ? typeof(IPointsBankImpl).GetMethod(args[0]) : null;
            if (operation == null)
            {
                Console.Error.WriteLine("usage: Example.exe <Operation> '<json>'");
                return 2;
            }

            // MethodData is of the type that the operation's typed overload takes.
            Type methodDataType = typeof(DIYPointBankRESTService).GetMethods()
                .Single(method => method.Name == operation.Name && method.GetParameters().Length == 3)
                .GetParameters()[0].ParameterType;

            var appData = new ApplicationData();
            appData.Attributes["DIYPointBankName"] = ConfigurationManager.AppSettings["DIYPointBankName"];
            appData.Attributes["ProgramId"] = ConfigurationManager.AppSettings["ProgramId"];

            // Each run gets new transaction and event GUIDs.
            var data = new ImplementationDataObject
            {
                MethodData = JsonConvert.DeserializeObject(args[1], methodDataType),
                appData = appData,
                iEvent = new MMSEvent { TransactionID = Guid.NewGuid(), EventID = Guid.NewGuid(), ClientName = "Example", StartDateTime = DateTime.Now }
            };

            using (IPointsBankImpl adapter = new DIYPointBankRESTService())
            {
                // The operation takes one argument, the data object; any exception it throws
                // reaches Main wrapped in a TargetInvocationException.
                object result = operation.Invoke(adapter, new object[] { data });
                // StringEnumConverter writes enum values by name rather than by number.
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
            }
            return 0;
        }
    }
}

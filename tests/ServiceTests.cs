/*
 * ServiceTests derives from IMS_Fiscalization to call OnStart and OnStop directly, then reaches
 * the HTTP endpoints on ports 8085 and 8087 as a client would. xUnit builds a new instance per
 * test, so the service starts in each constructor and stops in Dispose. InstallerTests builds the
 * installers without starting anything.
 */
using IMS.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using Xunit;

namespace IMS.Tests
{
    /// <summary>
    /// The service as mono-service runs it: OnStart, then its two entry points, then OnStop
    /// </summary>
    public class ServiceTests : IMS_Fiscalization, IDisposable
    {
        const string Api = "http://127.0.0.1:8085/api/IMSFiscal/";
        const string Wcf = "http://127.0.0.1:8087/TcpService/GetFBRInvoiceNumberByModel";

        public ServiceTests()
        {
            Setup.Query("SELECT 1");
            OnStart(new string[0]);
        }

        void IDisposable.Dispose()
        {
            OnStop();
        }

        [Fact]
        public void StartAnswersAndLogsThenStopLogs()
        {
            // Get answers with a JSON array holding one string.
            Assert.Equal("[\"Service is responding\"]", Setup.Client.GetStringAsync(Api + "Get").Result);
            Assert.Contains(Setup.Query("SELECT Message FROM Logs"), x => x.EndsWith("IMS Component has been started"));
            OnStop();
            Assert.Contains(Setup.Query("SELECT Message FROM Logs"), x => x.EndsWith("IMS Component has been stopped by user"));
        }

        [Fact]
        public void HttpNumbersValidInvoicesAndReportsTheRest()
        {
            var first = JObject.Parse(Setup.Post(Api + "GetInvoiceNumberByModel", Setup.Invoice("H1")));
            var second = JObject.Parse(Setup.Post(Api + "GetFBRInvoiceNumberByModel", Setup.Invoice("H2")));
            Assert.Equal("100", (string)first["Code"]);
            Assert.Equal("100", (string)second["Code"]);
            // The two calls must give different numbers, and the second must appear in the
            // Invoices table.
            Assert.NotEqual((string)first["InvoiceNumber"], (string)second["InvoiceNumber"]);
            Assert.Contains((string)second["InvoiceNumber"], Setup.Query("SELECT InvoiceNumber FROM Invoices"));

            // An empty USIN breaks Required and answers 103, InvoiceModelNotValid, with the
            // attribute's message in Errors.
            var invalid = JObject.Parse(Setup.Post(Api + "GetInvoiceNumberByModel", "{\"USIN\":\"\",\"InvoiceType\":1,\"PaymentMode\":1,\"Items\":[]}"));
            Assert.Equal("103", (string)invalid["Code"]);
            Assert.Contains("USIN is not valid.", (string)invalid["Errors"]);
            // Lengthening Setup.Invoice's eight-character PCT code to nine breaks StringLength(8);
            // Errors must then hold only that message.
            var badItem = JObject.Parse(Setup.Post(Api + "GetInvoiceNumberByModel", Setup.Invoice("H3").Replace("12345678", "123456789")));
            Assert.Equal("Item PCT Code is empty or invalid.", (string)badItem["Errors"]);
            // An empty body binds no model and answers 102, InvoiceModelNotFound.
            Assert.Equal("102", (string)JObject.Parse(Setup.Post(Api + "GetInvoiceNumberByModel", ""))["Code"]);
        }

        [Fact]
        public void PreflightFromALocalPageGetsCorsHeadersAndAForeignOneNone()
        {
            HttpResponseMessage Preflight(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Options, Api + "GetInvoiceNumberByModel");
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "POST");
                return Setup.Client.SendAsync(request).Result;
            }

            // The exact origin must come back rather than "*". CorsMessageHandler echoes it only
            // when the policy lists origins; a foreign origin fails Allows and gets no CORS
            // headers.
            var response = Preflight("http://localhost");
            Assert.Equal("http://localhost", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.False(Preflight("http://pos.example").Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void WcfNumbersValidInvoiceAndReportsErrors()
        {
            // This endpoint reads dates in the \/Date(milliseconds)\/ form of the WCF JSON
            // serializer, so the ISO date is swapped.
            string invoice = Setup.Invoice("W1").Replace("2026-12-13T10:00:00", "\\/Date(1765620000000)\\/");
            // JToken.ToString gives the inner text of a JSON string, or the object itself
            // otherwise, so JObject.Parse works either way.
            Assert.StartsWith(GlobalVariables.POS_ID + "-", (string)JObject.Parse(JToken.Parse(Setup.Post(Wcf, invoice)).ToString())["FBRInvoiceNumber"]);

            // Nulling the item name "Tea" must give exactly one error, ItemName's message.
            var errors = JObject.Parse(JToken.Parse(Setup.Post(Wcf, invoice.Replace("\"Tea\"", "null"))).ToString());
            Assert.Equal("Provided Data has errors", (string)errors["Message"]);
            Assert.Equal(new[] { "Item Name is empty or invalid." }, errors["Errors"].ToObject<string[]>());
        }
    }

    /// <summary>
    /// What installutil runs, without the service started
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void InstallerRegistersTheService()
        {
            // as installutil: every type marked [RunInstaller(true)]
            var installer = new TransactedInstaller();
            // Gathers every type in the assembly marked RunInstaller(true). Installers[0] is the
            // first one found, and its child ServiceInstaller must carry the service name.
            foreach (var type in typeof(ProjectInstaller).Assembly.GetTypes().Where(x => x.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)))
                installer.Installers.Add((Installer)Activator.CreateInstance(type));
            installer.Install(new Hashtable());
            var service = installer.Installers[0].Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("IMS_Fiscalization", service.ServiceName);
        }
    }
}

/*
 * Exposes fiscal invoice numbering through self-hosted Web API. The POST actions take an Invoice
 * and pass a valid one to the IMS service's GenerateFiscalNumber. The result is wrapped in an
 * InvoiceResponseModel that holds the number or "Not Available", a numeric status code and its
 * description. Every outcome, errors included, is sent with HTTP 200, so callers must read the
 * status code in the body. Each failure path also writes an exception-type log entry through the
 * same service. The GET action answers with a fixed string and serves as a liveness check.
 */
using IMS.Core;
using IMSProcessor;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace IMS.Controllers
{
    [EnableCors(origins: "http://localhost,http://127.0.0.1", headers: "*", methods: "*")]
    public class IMSFiscalController : ApiController
    {
        IIMSService _Service = null;

        public IMSFiscalController()
        {
            // Each controller instance builds its own IMSService, so this field shares no service
            // state between requests.
            _Service = new IMSService();
        }
        #region Post

        /// <summary>
        /// Get Invoice Number by Model
        /// </summary>
        /// <param name="invoice">Invoice Model</param>
        /// <returns>Invoice Number</returns>
        [HttpPost]
        [ActionName("GetInvoiceNumberByModel")]
        public async Task<HttpResponseMessage> Post(Invoice invoice)
        {
            HttpResponseMessage response = null;
            try
            {
                // A missing or unbindable request body arrives as null and is answered with
                // InvoiceModelNotFound before ModelState is consulted.
                if (invoice == null)
                {
                    response = Request.CreateResponse(HttpStatusCode.OK, new InvoiceResponseModel("Not Available", ((int)GlobalEnums.StatusCodes.InvoiceModelNotFound).ToString(), GlobalEnums.GetEnumDescription(GlobalEnums.StatusCodes.InvoiceModelNotFound), null));
                    _Service.Log(new Logs() { Message = GlobalVariables.DATE + "Invoice Model not valid", TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
                }
                else if (ModelState.IsValid)
                {
                    string invoiceNumber = _Service.GenerateFiscalNumber(invoice);
                    // A null or empty number from the service means none could be issued; it is
                    // reported as InvoiceNumberNotFound and logged with the invoice's USIN.
                    if (string.IsNullOrEmpty(invoiceNumber))
                    {
                        response = Request.CreateResponse(HttpStatusCode.OK, new InvoiceResponseModel("Not Available", ((int)GlobalEnums.StatusCodes.InvoiceNumberNotFound).ToString(), GlobalEnums.GetEnumDescription(GlobalEnums.StatusCodes.InvoiceNumberNotFound), null));
                        _Service.Log(new Logs() { Message = GlobalVariables.DATE + string.Format(Messages.INVOICE_NOT_AVAILABLE, " for " + invoice.USIN), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
                    }
                    else
                        response = Request.CreateResponse(HttpStatusCode.OK, new InvoiceResponseModel(invoiceNumber, ((int)GlobalEnums.StatusCodes.InvoiceNumberFound).ToString(), GlobalEnums.GetEnumDescription(GlobalEnums.StatusCodes.InvoiceNumberFound), null));
                }
                else
                {
                    // Binding failures often carry an empty ErrorMessage and only an Exception, so
                    // the exception's message is used instead; all errors are joined with commas.
                    string error = string.Join(", ", ModelState.Values
                                          .SelectMany(x => x.Errors)
                                          .Select(x => x.ErrorMessage == "" ? x.Exception.Message : x.ErrorMessage));

                    // Everything from the first " in " onward is cut, so "A in B, C" becomes "A",
                    // which also drops any later errors in the joined list.
                    var index = error.IndexOf(" in ");
                    if (index >= 0)
                        error = error.Remove(index);
                    response = Request.CreateResponse(HttpStatusCode.OK, new InvoiceResponseModel("Not Available", ((int)GlobalEnums.StatusCodes.InvoiceModelNotValid).ToString(), GlobalEnums.GetEnumDescription(GlobalEnums.StatusCodes.InvoiceModelNotValid), error));
                    _Service.Log(new Logs() { Message = GlobalVariables.DATE + string.Format(Messages.INVOICE_NOT_AVAILABLE, " for " + invoice.USIN + " Error:" + error), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });

                }
            }
            catch (Exception ex)
            {
                response = Request.CreateResponse(HttpStatusCode.OK, new InvoiceResponseModel("Not Available", ((int)GlobalEnums.StatusCodes.Error).ToString(), GlobalEnums.GetEnumDescription(GlobalEnums.StatusCodes.Error), ex.Message));
                _Service.Log(new Logs() { Message = GlobalVariables.DATE + "Post(Invoice invoice): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
            }
            return await Task.Run(() => { return response; });
        }

        /// <summary>
        /// Get Invoice Number by Model
        /// </summary>
        /// <param name="invoice">Invoice Model</param>
        /// <returns>Invoice Number</returns>
        [HttpPost]
        [ActionName("GetFBRInvoiceNumberByModel")]
        public async Task<HttpResponseMessage> PostV0(Invoice invoice)
        {
            // Second action name for the same behaviour, which simply awaits Post.
            return await Post(invoice);
        }
        #endregion Post

        /// <summary>
        /// The hosting service requests api/IMSFiscal/Get at start-up and only logs the start and
        /// runs the update check and backup when this call succeeds.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<string>> Get()
        {
            return await Task.Run(() => { return new string[] { "Service is responding" }; });
        }
    }
}

/*
 * Offers invoice numbering through a WCF contract. A JSON POST to GetFBRInvoiceNumberByModel is
 * checked with DataAnnotations validation, passed to the IMS service's GenerateFiscalNumber, and
 * answered with a JSON string. Success and service failures both yield an object with a single
 * FBRInvoiceNumber field, which holds the number or "Not Available". Validation failures yield a
 * StatusModel with a message and the list of errors instead. Failures are logged as exception
 * entries, and the hosting service opens a ServiceHost for this type when it starts.
 */
using IMS.Core;
using IMS_ServiceLibrary;
using IMSProcessor;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace IMS
{
    /// <summary>
    /// The operation returns JSON text that the implementation has already serialized, not an
    /// object for the framework to shape.
    /// </summary>
    [ServiceContract]
    public interface ITcpService
    {
        #region Models
        /// <summary>
        /// Get Invoice Number by Model
        /// </summary>
        /// <param name="invoice">Invoice Model</param>
        /// <returns>Invoice Number</returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetFBRInvoiceNumberByModel", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        string GetFBRInvoiceNumberByModel(IMS_ServiceLibrary.Invoice invoice);
        #endregion Models
    }

    public class TcpService : ITcpService
    {
        #region Models
        /// <summary>
        /// Shape of a validation failure reply: a summary message plus one entry per failed rule.
        /// </summary>
        internal class StatusModel
        {
            public string Message { get; set; }
            public List<string> Errors { get; set; }
        }

        /// <summary>
        /// Shape of every other reply; callers read this property name from the JSON.
        /// </summary>
        internal class InvoiceNumberModel
        {
            public string FBRInvoiceNumber { get; set; }
        }
        #endregion Models

        #region Declaration
        readonly IIMSService _Service = null;
        #endregion

        #region  Constructor
        public TcpService()
        {
            // Each service instance creates its own IMSService, and the readonly field keeps it
            // fixed for that instance's lifetime.
            _Service = new IMSService();
        }
        #endregion

        #region Public Methods
        public string GetFBRInvoiceNumberByModel(IMS_ServiceLibrary.Invoice invoice)
        {
            string response = string.Empty;
            try
            {
                // A null invoice is answered with "Not Available" in the normal reply shape, not
                // with a StatusModel.
                if (invoice == null)
                {
                    response = JsonConvert.SerializeObject(new InvoiceNumberModel()
                    {
                        FBRInvoiceNumber = "Not Available"
                    });
                    _Service.Log(new Logs() { Message = GlobalVariables.DATE + "Invoice Model not valid", TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
                }
                else
                {
                    var results = new List<ValidationResult>();
                    List<string> err = new List<string>();
                    var validationContext = new ValidationContext(invoice, null, null);
                    // Checks the attributes declared on the invoice's own properties; Validator
                    // does not descend into objects held in collections such as the items.
                    bool isValid = Validator.TryValidateObject(invoice, validationContext, results, validateAllProperties: true);
                    if (!isValid)
                    {
                        err = results.Select(x => x.ErrorMessage).ToList();
                        response = Message("Provided Data has errors", err);
                    }
                    // An empty response string signals that validation passed; any text here is
                    // the serialized error reply.
                    if (string.IsNullOrEmpty(response))
                    {
                        string invoiceNumber = _Service.GenerateFiscalNumber(invoice);
                        // A null or empty number from the service is reported as "Not Available"
                        // without a log entry.
                        if (!string.IsNullOrEmpty(invoiceNumber))
                        {
                            response = JsonConvert.SerializeObject(new InvoiceNumberModel()
                            {
                                FBRInvoiceNumber = invoiceNumber
                            });
                        }
                        else
                        {
                            response = JsonConvert.SerializeObject(new InvoiceNumberModel()
                            {
                                FBRInvoiceNumber = "Not Available"
                            });
                        }
                    }
                    else
                    {
                        // Validation failures first log the whole invoice as JSON, then a second
                        // entry with its USIN and the error reply, so rejected input can be
                        // inspected later.
                        _Service.Log(new Logs() { Message = GlobalVariables.DATE + JsonConvert.SerializeObject(invoice), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
                        _Service.Log(new Logs() { Message = GlobalVariables.DATE + string.Format(Messages.INVOICE_NOT_AVAILABLE, " for " + invoice.USIN + " Error:" + response), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from validation or the service, produces the plain
                // "Not Available" reply and logs the inner exception's message when there is one.
                response = JsonConvert.SerializeObject(new InvoiceNumberModel()
                {
                    FBRInvoiceNumber = "Not Available"
                });
                _Service.Log(new Logs() { Message = GlobalVariables.DATE + "GetFBRInvoiceNumberByModel(Invoice invoice): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
            }
            return response;
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Hand-written rule set that returns a StatusModel JSON string, or an empty string when
        /// every rule passes; each failed rule adds its own message.
        /// </summary>
        private string ValidateInvoiceModel(IMS_ServiceLibrary.Invoice model)
        {
            string response = string.Empty;
            List<string> errors = new List<string>();
            try
            {
                if (model == null)
                    errors.Add("Model is null");
                else
                {
                    // Accepted ranges: USIN of 1–50 characters, invoice type 1–3, payment mode
                    // 1–6.
                    if (string.IsNullOrEmpty(model.USIN) || model.USIN.Length > 50)
                        errors.Add("USIN is not valid.");
                    if (string.IsNullOrEmpty(model.DateTime.ToString()) || model.DateTime.Year != 1)
                        errors.Add("Invoice Date is not valid");
                    if (model.InvoiceType < 1 || model.InvoiceType > 3)
                        errors.Add("Invoice Type is required & must be greater than zero.");
                    if (model.PaymentMode < 1 || model.PaymentMode > 6)
                        errors.Add("Payment Mode is required & must be greater than zero.");
                    if (model.Items == null || model.Items.Count == 0)
                        errors.Add("Invoice does not contain any items.");
                    if (model.Items.Count > 0)
                    {
                        // Per item, the code must be 1–50 characters, the name 1–150, the PCT code
                        // 1–8 and the invoice type 1–3. All but the code check prefix their
                        // message with the item code, so several bad items can be told apart.
                        foreach (var item in model.Items)
                        {
                            if (item == null)
                                errors.Add("Please enter valid items");
                            else
                            {
                                if (string.IsNullOrEmpty(item.ItemCode) || item.ItemCode.Length > 50)
                                    errors.Add("Item Code:Item code is empty or invalid.");
                                if (string.IsNullOrEmpty(item.ItemName) || item.ItemName.Length > 150)
                                    errors.Add("Item Code:" + item.ItemCode + ": Item Name is empty or invalid.");
                                if (string.IsNullOrEmpty(item.PCTCode) || item.PCTCode.Length > 8)
                                    errors.Add("Item Code:" + item.ItemCode + ": Item PCT Code is empty or invalid.");
                                if (item.InvoiceType < 1 || item.InvoiceType > 3)
                                    errors.Add("Item Code:" + item.ItemCode + ": Invoice Type is invalid.");
                            }
                        }
                    }
                    else
                        errors.Add("Please provide atleast one item");
                }
                if (errors.Count > 0)
                {
                    response = Message("Provided Data has errors", errors);
                }
            }
            catch (Exception ex)
            {
                // An exception during the checks becomes a StatusModel reply holding only its
                // message, so callers still get the same shape.
                response = Message("Error occured while validating data", new List<string> { ex.Message });
            }
            finally
            {
                // Clearing the list cannot alter the reply, because Message has already turned it
                // into a string by this point.
                errors.Clear();
            }
            return response;
        }

        /// <summary>
        /// Serializes the summary and error list with Json.NET into the StatusModel shape used for
        /// all validation failures.
        /// </summary>
        private string Message(string message, List<string> errors)
        {
            return JsonConvert.SerializeObject(new StatusModel()
            {
                Message = message,
                Errors = errors
            });
        }
        #endregion Private Methods
    }
}

/*
 * Checks an invoice in two stages: the attributes on Invoice's own properties first, then
 * Validate, which checks the item list and runs each item's attributes, collecting every failure
 * into one list. IMSService.GenerateFiscalNumber stores the whole object as JSON without checking
 * these rules.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IMS.Core
{
    /// <summary>
    /// The invoice a POS sends; its rules are those of TcpService.ValidateInvoiceModel
    /// </summary>
    public class Invoice : IValidatableObject
    {
        /// <summary>
        /// Required also rejects an empty or whitespace-only USIN, and StringLength rejects one
        /// over 50 characters; both give the same message.
        /// </summary>
        [Required(ErrorMessage = "USIN is not valid.")]
        [StringLength(50, ErrorMessage = "USIN is not valid.")]
        public string USIN { get; set; }

        /// <summary>
        /// The lower bound is one day above DateTime.MinValue, so an invoice sent with no date,
        /// which keeps that default, fails.
        /// </summary>
        [Range(typeof(System.DateTime), "0001-01-02", "9999-12-31", ErrorMessage = "Invoice Date is not valid")]
        public System.DateTime DateTime { get; set; }

        /// <summary>
        /// An omitted number stays 0, which lies outside 1 to 3, so this range also acts as the
        /// required check.
        /// </summary>
        [Range(1, 3, ErrorMessage = "Invoice Type is required & must be greater than zero.")]
        public int InvoiceType { get; set; }

        [Range(1, 6, ErrorMessage = "Payment Mode is required & must be greater than zero.")]
        public int PaymentMode { get; set; }

        /// <summary>
        /// Required rejects only a null list; an empty one passes here and is caught in Validate.
        /// </summary>
        [Required(ErrorMessage = "Please provide atleast one item")]
        public List<InvoiceItems> Items { get; set; }

        /// <summary>
        /// Runs once the properties are valid: Web API has then checked the items itself, Validator.TryValidateObject has not
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();
            if (Items.Count == 0)
                results.Add(new ValidationResult("Please provide atleast one item"));
            // A null entry gets its own message because TryValidateObject throws
            // ArgumentNullException for a null object. Two null entries give two identical
            // messages.
            foreach (var item in Items)
            {
                if (item == null)
                    results.Add(new ValidationResult("Please enter valid items"));
                else
                    Validator.TryValidateObject(item, new ValidationContext(item, null, null), results, true);
            }
            return results;
        }
    }

    public class InvoiceItems
    {
        [Required(ErrorMessage = "Item Code:Item code is empty or invalid.")]
        [StringLength(50, ErrorMessage = "Item Code:Item code is empty or invalid.")]
        public string ItemCode { get; set; }

        [Required(ErrorMessage = "Item Name is empty or invalid.")]
        [StringLength(150, ErrorMessage = "Item Name is empty or invalid.")]
        public string ItemName { get; set; }

        [Required(ErrorMessage = "Item PCT Code is empty or invalid.")]
        [StringLength(8, ErrorMessage = "Item PCT Code is empty or invalid.")]
        public string PCTCode { get; set; }

        [Range(1, 3, ErrorMessage = "Invoice Type is invalid.")]
        public int InvoiceType { get; set; }
    }
}

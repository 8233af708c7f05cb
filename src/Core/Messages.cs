/*
 * Shared texts. INVOICE_NOT_AVAILABLE takes one string.Format argument, appended with no
 * separator.
 */
namespace IMS.Core
{
    public static class Messages
    {
        public const string INVOICE_NOT_AVAILABLE = "Invoice number not available{0}";
        public const string VERSION = "Version";
    }
}

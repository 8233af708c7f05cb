/*
 * Holds the status codes, each with a display text in a Description attribute, and the log entry
 * types stored in Logs.TypeId. GetEnumDescription reads that text back.
 */
using System;
using System.ComponentModel;

namespace IMS.Core
{
    public static class GlobalEnums
    {
        public enum StatusCodes
        {
            [Description("Invoice number found")]
            InvoiceNumberFound = 100,
            [Description("Invoice number not found")]
            InvoiceNumberNotFound = 101,
            [Description("Invoice model not found")]
            InvoiceModelNotFound = 102,
            [Description("Invoice model not valid")]
            InvoiceModelNotValid = 103,
            [Description("Error")]
            Error = 104
        }

        public enum EventLogType
        {
            Info = 1,
            Exception = 2,
            Heartbeat = 3,
            Stop = 4
        }

        public static string GetEnumDescription(Enum value)
        {
            // Looks up the field named by the value. InvoiceNumberFound gives "Invoice number
            // found", while EventLogType.Info has no attribute and gives "Info". A number with no
            // named member, such as (StatusCodes)7, finds no field, and
            // Attribute.GetCustomAttribute then throws ArgumentNullException.
            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(DescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}

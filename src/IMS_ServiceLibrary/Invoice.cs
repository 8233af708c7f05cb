namespace IMS_ServiceLibrary
{
    /// <summary>
    /// The invoice as TcpService receives it: the same model as the Web API's
    /// </summary>
    public class Invoice : IMS.Core.Invoice
    {
    }
}

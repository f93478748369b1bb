// Stand-in for the front's API assembly: the operations the plugin asks of the front.
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api
{
  public interface IOperationService
  {
    IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
    bool IsAllCafeSessionsOpen();
    IOrder GetOrderById(Guid id);
    IOrder TryGetOrderById(Guid id);
    ICredentials AuthenticateByPin(string pin);
    IEditSession CreateEditSession();
    void SubmitChanges(IEditSession session, ICredentials credentials);
    void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order, ICredentials credentials);
    void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
    void ProcessPrepay(IOrder order, IPaymentItem item, ICredentials credentials);
    IPrinterRef GetReportPrinter();
    void Print(IPrinterRef printer, XElement doc, bool cut);
    void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
    void AddWarningMessage(string message, string source, TimeSpan? timeout = null);
    IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentReturnWithoutOrder, FiscalPaymentTypeGroup group);
    IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    IDisposable RegisterExternalOperation<TInput, TOutput>(string serviceName, string operationName, Func<(TInput, IOperationService), TOutput> handler);
    IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter rp)> handler);
  }
}

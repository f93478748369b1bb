// Stand-in for the POS front: the services it hands the plugin, and its own side of every job.
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;

namespace Front
{
  public class Front : IOperationService, INotificationService, IIntegrationService, ILog
  {
    readonly string dataFolder;
    public readonly List<Order> Orders = new List<Order>();
    public readonly PaymentType Sbp = new PaymentType { Name = "СБП ВТБ", PaymentSystemKey = "VtbSbp" };
    public readonly PaymentType Cash = new PaymentType { Name = "Наличные" };
    public readonly ConsoleView View = new ConsoleView();
    public readonly Till Till = new Till();
    bool sessionsOpen;

    public IPaymentProcessor Processor;
    public readonly List<IChequeTaskProcessor> ChequeProcessors = new List<IChequeTaskProcessor>();
    public readonly Dictionary<string, Func<string, object>> ExternalOperations = new Dictionary<string, Func<string, object>>();
    public readonly List<(string caption, Action<(IViewManager, IReceiptPrinter)> handler)> MenuButtons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

    public readonly ChequePrinting<BillCheque> BillChequePrinting = new ChequePrinting<BillCheque>();
    public readonly ChequePrinting<CashCheque> CashChequePrinting = new ChequePrinting<CashCheque>();
    public readonly Subject<(IUser, IOperationService)> CafeSessionOpening = new Subject<(IUser, IOperationService)>();
    public readonly Subject<IScreen> ScreenChanged = new Subject<IScreen>();
    public readonly Subject<EntityChangedEventArgs<IOrder>> OrderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
    public readonly Subject<(IOrder, IUser, IOperationService)> OrderBillCancelled = new Subject<(IOrder, IUser, IOperationService)>();
    public readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();

    IChequePrinting<BillCheque> INotificationService.BillChequePrinting => BillChequePrinting;
    IChequePrinting<CashCheque> INotificationService.CashChequePrinting => CashChequePrinting;
    IObservable<(IUser, IOperationService)> INotificationService.CafeSessionOpening => CafeSessionOpening;
    IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
    IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
    IObservable<(IOrder, IUser, IOperationService)> INotificationService.OrderBillCancelled => OrderBillCancelled;
    IObservable<(IOrder, IUser, IOperationService, IViewManager)> INotificationService.BeforeOrderBill => BeforeOrderBill;

    /// <summary>Hands the front's services to the plugins through PluginContext.</summary>
    public Front(string dataFolder)
    {
      this.dataFolder = Directory.CreateDirectory(dataFolder).FullName;
      PluginContext.Operations = this;
      PluginContext.Notifications = this;
      PluginContext.Log = this;
      PluginContext.Integration = this;
    }

    #region services
    public string GetDataStorageDirectoryPath() => dataFolder;

    public void Info(string message) => Console.Error.WriteLine("INFO  " + message);
    public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
    public void Error(string message) => Console.Error.WriteLine("ERROR " + message);

    public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
      new[] { Sbp, Cash }.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList();

    public bool IsAllCafeSessionsOpen() => sessionsOpen;

    public IOrder TryGetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id);

    public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException("No order " + id);

    /// <summary>
    /// Any pin gives the same Till credentials in this stub, whereas a real front authenticates
    /// only the user whose pin it is.
    /// </summary>
    public ICredentials AuthenticateByPin(string pin) => Till;

    public IEditSession CreateEditSession() => new EditSession();

    public void SubmitChanges(IEditSession session, ICredentials credentials) => ((EditSession)session).Changes.ForEach(change => change());

    public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order, ICredentials credentials) =>
      ((PaymentItem)item).Sum = sum;

    /// <summary>Pays the plugin's unprocessed items silently, prints the fiscal cheque, closes the order.</summary>
    public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
    {
      var o = (Order)order;
      foreach (var item in o.Items.Where(i => i.Status == PaymentItemStatus.NotProcessed))
      {
        if (item.Type == Sbp)
          Processor.PaySilently(item.Sum, o, item, Guid.NewGuid(), Till, Till, View, Till);
        item.Status = PaymentItemStatus.Processed;
      }
      if (printCheque) Cheque(o);
      o.Status = OrderStatus.Closed;
      View.Output.WriteLine($"order {o.Number} closed");
      OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(o, EntityEventType.Updated));
    }

    public void ProcessPrepay(IOrder order, IPaymentItem item, ICredentials credentials)
    {
      ((PaymentItem)item).Status = PaymentItemStatus.Processed;
      View.Output.WriteLine($"order {order.Number}: prepayment {item.Sum} processed");
    }

    public IPrinterRef GetReportPrinter() => Till;

    /// <summary>
    /// The report printer here is the console: the document is written out and cut is ignored,
    /// where a real front sends it to a printer.
    /// </summary>
    public void Print(IPrinterRef printer, XElement doc, bool cut) => View.Output.WriteLine("report printer:\n" + doc);

    public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => View.Output.WriteLine($"[notification {source}] {message}");

    public void AddWarningMessage(string message, string source, TimeSpan? timeout = null) => View.Output.WriteLine($"[warning {source}] {message}");

    public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentReturnWithoutOrder, FiscalPaymentTypeGroup group)
    {
      Processor = processor;
      return Disposable.Create(() => Processor = null);
    }

    public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
    {
      ChequeProcessors.Add(processor);
      return Disposable.Create(() => ChequeProcessors.Remove(processor));
    }

    /// <summary>An operation's argument is typed on the console: an order's number or id for a Guid, else the text itself.</summary>
    public IDisposable RegisterExternalOperation<TInput, TOutput>(string serviceName, string operationName, Func<(TInput, IOperationService), TOutput> handler)
    {
      ExternalOperations[operationName] = arg => handler(((TInput)(typeof(TInput) == typeof(Guid) ? (object)OrderId(arg) : arg), this));
      return Disposable.Create(() => ExternalOperations.Remove(operationName));
    }

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter rp)> handler)
    {
      var button = (caption, handler);
      MenuButtons.Add(button);
      return Disposable.Create(() => MenuButtons.Remove(button));
    }
    #endregion

    #region commands
    Guid OrderId(string arg) => Guid.TryParse(arg, out var id) ? id : Find(int.Parse(arg)).Id;

    public Order Find(int number) => Orders.FirstOrDefault(o => o.Number == number) ?? throw new ArgumentException("No order " + number);

    public Order NewOrder(decimal sum, string kind = null)
    {
      var order = kind == "delivery" ? new DeliveryOrder { OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryByCourier } } : new Order();
      order.Number = Orders.Count + 1;
      order.ResultSum = sum;
      order.IsFastFoodOrder = kind == "fastfood";
      Orders.Add(order);
      return order;
    }

    /// <summary>Adds a payment; the plugin's own type goes through CollectData and OnPaymentAdded.</summary>
    public PaymentItem AddPayment(Order order, string kind, decimal sum)
    {
      var type = kind == "sbp" ? Sbp : Cash;
      if (type == Sbp) Processor.CollectData(order.Id, Sbp.Id, Till, View, View, Till);
      var item = new PaymentItem { Type = type, Sum = sum };
      order.Items.Add(item);
      if (type == Sbp) Processor.OnPaymentAdded(order, item, Till, this, View, View, Till);
      return item;
    }

    public void RemovePayment(Order order)
    {
      var item = order.Items.Last();
      if (item.Type == Sbp) Processor.OnPaymentDeleting(order, item, Till, this, View, View, Till);
      order.Items.Remove(item);
    }

    /// <summary>Prints the bill: BeforeOrderBill, then each plugin's part after the footer.</summary>
    public XElement Bill(Order order)
    {
      BeforeOrderBill.OnNext((order, Till, this, View));
      order.Status = OrderStatus.Bill;
      var doc = new XElement("doc", new XElement("center", $"Bill, order {order.Number}"), new XElement("right", "Total " + order.ResultSum));
      BillChequePrinting.Fire(order.Id).ForEach(c => doc.Add(c.AfterFooter));
      View.Output.WriteLine("bill printer:\n" + doc);
      return doc;
    }

    public void CancelBill(Order order)
    {
      if (order.Status != OrderStatus.Bill) throw new InvalidOperationException($"Order {order.Number} has no bill to cancel");
      order.Status = OrderStatus.New;
      OrderBillCancelled.OnNext((order, Till, this));
    }

    /// <summary>Prints the fiscal cheque through CashChequePrinting and the cheque task processors.</summary>
    public XElement Cheque(Order order)
    {
      var doc = new XElement("doc", new XElement("center", $"Cheque, order {order.Number}"),
        order.Items.Select(i => new XElement("left", i.Type.Name + " " + i.Sum)));
      CashChequePrinting.Fire(order.Id).ForEach(c => doc.Add(c.AfterCheque));
      var task = new ChequeTask { OrderId = order.Id };
      var extensions = new CashRegisterChequeExtensions { PastOrderId = order.Status == OrderStatus.Closed ? order.Id : (Guid?)null };
      // The fiscal register here is the console: no device runs between the two processor calls,
      // and every AfterDoCheckAction gets an empty PostResult rather than a device's result.
      ChequeProcessors.ForEach(p => p.BeforeDoCheckAction(task, Till, extensions, View));
      View.Output.WriteLine("fiscal register:\n" + doc);
      ChequeProcessors.ForEach(p => p.AfterDoCheckAction(task, new PostResult(), Till, View));
      return doc;
    }

    PaymentItem SbpItem(Order order) => order.Items.FirstOrDefault(i => i.Type == Sbp) ?? throw new ArgumentException($"Order {order.Number} has no {Sbp.Name} payment");

    public void Pay(Order order)
    {
      var item = SbpItem(order);
      Processor.Pay(item.Sum, order, item, Guid.NewGuid(), Till, Till, this, View, View, Till);
      item.Status = PaymentItemStatus.Processed;
    }

    public bool PaySilently(Order order)
    {
      var item = SbpItem(order);
      if (!Processor.CanPaySilently(item.Sum, order.Id, Sbp.Id, Till)) return false;
      Processor.PaySilently(item.Sum, order, item, Guid.NewGuid(), Till, Till, View, Till);
      item.Status = PaymentItemStatus.Processed;
      return true;
    }

    public void Delete(Order order)
    {
      order.Status = OrderStatus.Deleted;
      OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
    }

    public void Return(Order order) => Processor.ReturnPayment(SbpItem(order).Sum, order.Id, Sbp.Id, Guid.NewGuid(), Till, Till, View, View, Till);

    public void OpenSession()
    {
      sessionsOpen = true;
      CafeSessionOpening.OnNext((Till, this));
    }

    public void Menu(int? button)
    {
      if (button == null)
        for (int i = 0; i < MenuButtons.Count; i++) View.Output.WriteLine($"  {i + 1}: {MenuButtons[i].caption}");
      else
        MenuButtons[button.Value - 1].handler((View, View));
    }

    public object Operation(string name, string arg) => ExternalOperations[name](arg);
    #endregion
  }
}

// Stand-in for the front's API assembly: the plugin's entry points and the services the front sets.
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api
{
  public interface IFrontPlugin : IDisposable { }

  public static class PluginContext
  {
    public static IOperationService Operations { get; set; }
    public static INotificationService Notifications { get; set; }
    public static ILog Log { get; set; }
    public static IIntegrationService Integration { get; set; }
  }

  public interface ILog
  {
    void Info(string message);
    void InfoFormat(string format, params object[] args);
    void Error(string message);
  }

  public interface IIntegrationService
  {
    string GetDataStorageDirectoryPath();
  }

  /// <summary>A cheque being printed: each handler gets the order's id and may add its part.</summary>
  public interface IChequePrinting<TCheque>
  {
    IDisposable Subscribe(Func<Guid, TCheque> handler);
  }

  public interface INotificationService
  {
    IChequePrinting<BillCheque> BillChequePrinting { get; }
    IChequePrinting<CashCheque> CashChequePrinting { get; }
    IObservable<(IUser, IOperationService)> CafeSessionOpening { get; }
    IObservable<IScreen> ScreenChanged { get; }
    IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    IObservable<(IOrder, IUser, IOperationService)> OrderBillCancelled { get; }
    IObservable<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; }
  }

  public interface IReceiptPrinter
  {
    void Print(ReceiptSlip slip);
  }
}

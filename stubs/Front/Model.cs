// Stand-in for the POS front: its orders, payments, edit sessions and console dialogs.
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;

namespace Front
{
  public class PaymentType : IPaymentType
  {
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; }
    public string PaymentSystemKey { get; set; }
  }

  public class PaymentItem : IPaymentItem
  {
    public Guid Id { get; } = Guid.NewGuid();
    public IPaymentType Type { get; set; }
    public decimal Sum { get; set; }
    public PaymentItemStatus Status { get; set; }
  }

  public class OrderType : IOrderType
  {
    public OrderServiceTypes OrderServiceType { get; set; }
  }

  public class Order : IOrder
  {
    public Guid Id { get; } = Guid.NewGuid();
    public int Number { get; set; }
    public decimal ResultSum { get; set; }
    public OrderStatus Status { get; set; }
    public bool IsFastFoodOrder { get; set; }
    public IOrderType OrderType { get; set; }
    public List<PaymentItem> Items { get; } = new List<PaymentItem>();
    public IReadOnlyList<IPaymentItem> Payments => Items.ToArray();

    public override string ToString() =>
      $"order {Number} {Id} {Status} sum {ResultSum}" + (IsFastFoodOrder ? " fastfood" : "") + (this is IDeliveryOrder ? " delivery" : "") +
      string.Concat(Items.Select(i => $"; {i.Type.Name} {i.Sum} {i.Status}"));
  }

  public class DeliveryOrder : Order, IDeliveryOrder { }

  /// <summary>The cashier, the till and its cash register: the front's side of each call.</summary>
  public class Till : IUser, ICredentials, IPointOfSale, IPaymentDataContext, ICashRegisterInfo, IPrinterRef { }

  public class Screen : IScreen { }
  public class OrderPayScreen : IOrderPayScreen { }

  /// <summary>Changes gathered by the plugin, applied by SubmitChanges.</summary>
  public class EditSession : IEditSession
  {
    public readonly List<Action> Changes = new List<Action>();

    public void AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order) =>
      Changes.Add(() => ((Order)order).Items.Add(new PaymentItem { Sum = sum, Type = type }));

    public void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object secondaryData, IPaymentType type, IOrder order) =>
      Changes.Add(() => ((Order)order).Items.Add(new PaymentItem { Sum = sum, Type = type, Status = isProcessed ? PaymentItemStatus.Processed : PaymentItemStatus.NotProcessed }));

    public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order) =>
      Changes.Add(() => ((PaymentItem)item).Sum = sum);

    public void DeletePaymentItem(IPaymentItem item, IOrder order) =>
      Changes.Add(() => ((Order)order).Items.Remove((PaymentItem)item));
  }

  /// <summary>Handlers that each add their part to a cheque the front prints.</summary>
  public class ChequePrinting<T> : IChequePrinting<T> where T : class
  {
    readonly List<Func<Guid, T>> handlers = new List<Func<Guid, T>>();

    public IDisposable Subscribe(Func<Guid, T> handler)
    {
      handlers.Add(handler);
      return Disposable.Create(() => handlers.Remove(handler));
    }

    public List<T> Fire(Guid orderId) => handlers.ToList().Select(h => h(orderId)).Where(c => c != null).ToList();
  }

  /// <summary>Dialogs and the receipt printer on the console: each question reads the next input line, an empty one cancels.</summary>
  public class ConsoleView : IViewManager, IReceiptPrinter
  {
    public TextReader Input = Console.In;
    public TextWriter Output = Console.Out;

    string Ask(string question)
    {
      Output.WriteLine("? " + question);
      var answer = Input.ReadLine();
      return string.IsNullOrEmpty(answer) ? null : answer;
    }

    public int ShowChooserPopup(string title, List<string> items)
    {
      var answer = Ask(title + string.Concat(items.Select((item, i) => $"\n  {i + 1}: {item}")));
      return int.TryParse(answer, out var n) && n >= 1 && n <= items.Count ? n - 1 : -1;
    }

    public string ShowKeyboard(string title, string initialText, bool isMultiline) => Ask(title);

    public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types) =>
      int.TryParse(Ask(title), out var n) ? new NumberInputDialogResult { Number = n } : null;

    public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool enableCardSlider, bool enableBarcode, bool enableNumbers)
    {
      var answer = Ask(title);
      return answer == null ? null : new StringInputDialogResult { Result = answer };
    }

    public bool ShowYesNoPopup(string title, string message) => (Ask(title + " " + message + " (y/n)") ?? "").StartsWith("y");

    public void ShowOkPopup(string title, string message) => Output.WriteLine($"[{title}] {message}");

    public void ShowErrorPopup(string message, string title) => Output.WriteLine($"[error] {message}");

    /// <summary>
    /// The receipt printer here is the console: the slip's document is written out rather than
    /// printed on a device.
    /// </summary>
    public void Print(ReceiptSlip slip) => Output.WriteLine("receipt printer:\n" + slip.Doc);
  }
}

// Stand-in for the front's API assembly: the data the front hands to the plugin.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.Attributes
{
  /// <summary>The licence module the front checks before it loads the plugin.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class PluginLicenseModuleIdAttribute : Attribute
  {
    /// <summary>
    /// The module id is dropped and no licence is checked in this stub, unlike the real front,
    /// which checks it before it loads the plugin.
    /// </summary>
    public PluginLicenseModuleIdAttribute(int moduleId) { }
  }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace Resto.Front.Api.Data.Common
{
  public enum EntityEventType { Updated }

  public class EntityChangedEventArgs<T>
  {
    public EntityChangedEventArgs(T entity, EntityEventType eventType) { Entity = entity; EventType = eventType; }
    public T Entity { get; }
    public EntityEventType EventType { get; }
  }
}

namespace Resto.Front.Api.Data.Security
{
  public interface IUser { }
  public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Organization
{
  public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Payments
{
  public enum FiscalPaymentTypeGroup { None }
  public enum PaymentItemStatus { NotProcessed, Processed }

  public interface IPaymentType
  {
    Guid Id { get; }
    string Name { get; }
  }

  public interface IPaymentItem
  {
    Guid Id { get; }
    IPaymentType Type { get; }
    decimal Sum { get; }
    PaymentItemStatus Status { get; }
  }

  public interface IPaymentDataContext { }
}

namespace Resto.Front.Api.Data.Orders
{
  using Resto.Front.Api.Data.Payments;

  public enum OrderStatus { New, Bill, Closed, Deleted }
  public enum OrderServiceTypes { DeliveryByCourier, DeliveryByClient }

  public interface IOrderType { OrderServiceTypes OrderServiceType { get; } }

  public interface IOrder
  {
    Guid Id { get; }
    int Number { get; }
    decimal ResultSum { get; }
    OrderStatus Status { get; }
    bool IsFastFoodOrder { get; }
    IOrderType OrderType { get; }
    IReadOnlyList<IPaymentItem> Payments { get; }
  }

  public interface IDeliveryOrder : IOrder { }
}

namespace Resto.Front.Api.Data.Screens
{
  public interface IScreen { }
  public interface IOrderPayScreen : IScreen { }
}

namespace Resto.Front.Api.Data.Cheques
{
  /// <summary>What the plugin adds after the bill's footer.</summary>
  public class BillCheque { public XElement AfterFooter { get; set; } }

  /// <summary>What the plugin adds after the fiscal cheque.</summary>
  public class CashCheque { public XElement AfterCheque { get; set; } }

  /// <summary>A non-fiscal document for a receipt printer.</summary>
  public class ReceiptSlip { public XElement Doc { get; set; } }
}

namespace Resto.Front.Api.Data.Print
{
  public interface IPrinterRef { }
}

namespace Resto.Front.Api.Data.View
{
  public enum InputDialogTypes { Number }

  public interface IInputDialogResult { }
  public class NumberInputDialogResult : IInputDialogResult { public int Number { get; set; } }
  public class StringInputDialogResult : IInputDialogResult { public string Result { get; set; } }
  public class BarcodeInputDialogResult : IInputDialogResult { public string Barcode { get; set; } }
  public class CardInputDialogResult : IInputDialogResult { public string Track2 { get; set; } }
}

namespace Resto.Front.Api.UI
{
  using Resto.Front.Api.Data.View;

  /// <summary>The front's dialogs. A cancelled chooser gives -1, a cancelled keyboard null.</summary>
  public interface IViewManager
  {
    int ShowChooserPopup(string title, List<string> items);
    string ShowKeyboard(string title, string initialText, bool isMultiline);
    IInputDialogResult ShowInputDialog(string title, InputDialogTypes types);
    IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool enableCardSlider, bool enableBarcode, bool enableNumbers);
    bool ShowYesNoPopup(string title, string message);
    void ShowOkPopup(string title, string message);
    void ShowErrorPopup(string message, string title);
  }
}

namespace Resto.Front.Api.Extensions
{
  using Resto.Front.Api.UI;
  using System.Linq;

  public static class ViewManagerExtensions
  {
    /// <summary>Chooses one of the items by its text; a cancel gives default.</summary>
    public static T ShowChooserPopup<T>(this IViewManager vm, string title, List<T> items, Func<T, string> text)
    {
      var index = vm.ShowChooserPopup(title, items.Select(text).ToList());
      return index < 0 ? default(T) : items[index];
    }

    public static void ShowErrorPopup(this IViewManager vm, string message)
    {
      vm.ShowErrorPopup(message, null);
    }
  }
}

namespace Resto.Front.Api.Editors
{
  using Resto.Front.Api.Data.Orders;
  using Resto.Front.Api.Data.Payments;

  /// <summary>Changes gathered for one submit.</summary>
  public interface IEditSession
  {
    void AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order);
    void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object secondaryData, IPaymentType type, IOrder order);
    void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order);
    void DeletePaymentItem(IPaymentItem item, IOrder order);
  }
}

namespace Resto.Front.Api.Exceptions
{
  public class PaymentActionCancelledException : Exception
  {
    public PaymentActionCancelledException(string message) : base(message) { }
  }

  public class PaymentActionFailedException : Exception
  {
    public PaymentActionFailedException(string message, bool keepInOrder = false) : base(message) { }
  }

  public class ConstraintViolationException : Exception
  {
    public ConstraintViolationException(string message) : base(message) { }
  }

  public class EntityAlreadyInUseException : Exception
  {
    public EntityAlreadyInUseException(string message) : base(message) { }
  }

  public class EntityModifiedException : Exception
  {
    public EntityModifiedException(string message) : base(message) { }
  }
}

namespace Resto.Front.Api.Devices
{
  public interface ICashRegisterInfo { }
}

namespace Resto.Front.Api.Data.Device
{
  public class CashRegisterChequeExtensions { public Guid? PastOrderId { get; set; } }
}

namespace Resto.Front.Api.Data.Device.Results
{
  public class BeforeDoCheckActionResult { }
  public class PostResult { }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
  /// <summary>A fiscal cheque the front is about to print for an order.</summary>
  public class ChequeTask
  {
    public Guid OrderId { get; set; }
  }
}

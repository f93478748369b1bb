/*
 * Connects the plugin to the cash register's event hooks, but only the two cheque hooks do work;
 * the session, cash-in, cash-out and report hooks are empty. Before a cheque task runs, a cheque
 * tied to an earlier order is logged as JSON. After a cheque task runs, and only when the use_fz54
 * flag is set, the order's stored payment record supplies the QR text and sum, which Helper.Show
 * puts on the configured customer display. Both cheque hooks log and swallow their own errors.
 */
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;

namespace Resto.Front.Api.VtbSbpPlugin
{
  internal class ChequeTaskProcessor : IChequeTaskProcessor
  {

    public bool IsPrimary => true;

    #region BeforeAction
    public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
    {
      // A PaymentActionCancelledException is rethrown so the host sees the cancellation. Any other
      // exception is logged, and the hook returns null just as it does on success.
      try
      {
        // Only cheques that carry a past order id are logged, and the whole cheque task is
        // serialized into the log line.
        if (chequeExtensions.PastOrderId.HasValue)
        {
          PluginContext.Log.Info("BeforeDoCheckAction with chequeTask: " + Newtonsoft.Json.JsonConvert.SerializeObject(chequeTask));
        }
        return null;
      }
      catch (PaymentActionCancelledException) { throw; }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        return null;
      }
    }

    public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }

    public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager) { }

    public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager) { }

    public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }

    public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager) { }
    #endregion

    #region AfterAction
    public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
    {
      try
      {
        // Each early return leaves the display untouched: the flag is off, the order has no stored
        // payment record, the order is not found, or it is a delivery order.
        if (!VtbSbpPlugin.use_fz54)
          return;
        var data = VtbSbpPlugin.Storage.GetData(chequeTask.OrderId);
        if (data == null)
          return;
        var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
        if (order == null)
          return;
        if (order is IDeliveryOrder)
          return;
        // Shows the QR text saved with the payment record, not a newly created one, together with
        // the stored sum.
        Helper.Show(data.response.qr, data.sum);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager) { }

    public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

    public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

    public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager) { }

    public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager) { }
    #endregion
  }
}

/*
 * Takes QR-code payments for orders through the host's payment processor interface, and keeps one
 * SbpData record per order in VtbSbpPlugin.Storage. Pay either reuses the stored QR response or
 * asks SBP.GetQr for a new one, prints and shows it, then polls SBP.GetState until the bank
 * reports OK or cancels, or until the timeout sets the static cancel flag, and it saves PAID or
 * CANCELED status into the record. CanPaySilently and PaySilently let the host finish payment
 * without the pay screen when a record exists or a default cash link is configured; PaySilently
 * does this by calling Pay with no view manager. ReturnPayment, its silent variant, the silent
 * emergency cancel and payment deletion refund through SBP.CancelAndReturn, keyed by order id.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.VtbSbpPlugin.Properties;
using System.Diagnostics;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Cheques;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;

namespace Resto.Front.Api.VtbSbpPlugin
{
    public class VtbSbpPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey
        {
            get
            {
                return "VtbSbp";
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return "VtbSbp";
            }
        }

        /// <summary>
        /// The pay-screen check comes first, so while that screen is current this always answers
        /// false, even when a record exists. Otherwise any stored record answers true, whatever its
        /// status. Without a record, the answer is true only for an order whose ResultSum is
        /// positive, and only when cash links are on and a default link is set.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently " + orderId.ToString());
            SbpData data = VtbSbpPlugin.Storage.GetData(orderId.GetValueOrDefault());

            if (VtbSbpPlugin.CurrentScreen is Data.Screens.IOrderPayScreen)
            {
                return false;
            }

            if (data != null)
            {
                PluginContext.Log.Info("TRUE");
                return true;
            }

            // GetOrderById is called only when orderId has a value, because the && chain stops at
            // HasValue.
            if (orderId.HasValue && PluginContext.Operations.GetOrderById(orderId.Value).ResultSum > 0 && !(VtbSbpPlugin.CurrentScreen is Data.Screens.IOrderPayScreen)
                && Settings.Default.use_cash_links
                && !string.IsNullOrEmpty(Settings.Default.default_cash_link)) 
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Nothing is collected here. The only check makes sure an order holds at most one payment
        /// item of this payment type, and throwing the cancelled exception stops a second one from
        /// being added.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order.Payments.Any(x => x.Type.Id == paymentTypeId))
            {
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты");
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Goes to ReturnPayment with a null view manager. An emergency cancel therefore refunds
        /// through SBP.CancelAndReturn, and it fails when no stored record exists for the order.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Asks for a cash link only when both use_fz54 and use_cash_links are on.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (VtbSbpPlugin.use_fz54 && Settings.Default.use_cash_links)
            {
                VtbSbpPlugin.ChooseCashlink(viewManager, order);
            }
            // Up to three attempts, and only EntityModifiedException causes a retry, after a 100
            // ms pause. If all three attempts hit it, the loop ends and the method returns with
            // the sum unchanged, having slept 300 ms in all. Any other exception reaches the
            // caller.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var data = VtbSbpPlugin.Storage.GetData(order.Id);
                    // For non-fastfood orders that have a record, the payment item sum is set to
                    // the sum the QR was issued for. The order is fetched again so the change is
                    // made against its current version, and the change is authorised with the PIN
                    // from settings.
                    if (data != null && !data.fastfood)
                    {
                        operationService.ChangePaymentItemSum(data.sum, 0, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Settings.Default.pin));
                    }

                    return;
                }
                catch (EntityModifiedException)
                {
                    Thread.Sleep(100);
                } 
                catch (Exception) 
                {
                    throw;
                }

            }

        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Public and static, so one flag is shared by every instance, and code outside Pay can set
        /// it while Pay is polling. Pay reads it before requesting a QR and in the poll loop
        /// condition, and sets it itself when polling times out.
        /// </summary>
        public static bool cancel { get; set; } = false;

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Cleared on entry, so a cancel left over from an earlier Pay does not abort this one.
            cancel = false;
            // Declared outside the try so that the finally block can close the window and clear
            // payInProcess on every exit.
            WaitWindow wait_window = null;
            SbpData data = null;
            try
            {
                PluginContext.Log.Info("Pay order " + order.Id.ToString());

                QrResponse response = null;

                data = VtbSbpPlugin.Storage.GetData(order.Id);
                if (data != null)
                {
                    data.payInProcess = true;

                    // A stored QR is reused only when its sum matches and the record is not
                    // CANCELED. For example, if a stored sum of 500 is now paid as 450, the old
                    // bank order is cancelled and refunded first, and a new QR for 450 is
                    // requested. If that refund fails, Pay stops with the refund error.
                    if (data.sum == sum && data.status != OrderStatusEnum.CANCELED)
                    {
                        response = data.response;
                    } else
                    {
                        PluginContext.Log.Info("Sum is changed, print receipt");
                        if (SBP.CancelAndReturn(order.Id, out var err))
                        {
                            response = null;
                            data = null;
                        } else
                        {
                            throw new PaymentActionFailedException(err);
                        }

                    }
                }

                // сначала проверка кассовой ссылки, чтобы отменить было нельзя
                var cashLinkNumber = VtbSbpPlugin.CashLinkNumber;
                // Where the number comes from, in order: the one VtbSbpPlugin.CashLinkNumber
                // holds, then default_cash_link, then a chooser popup. Whichever is used must then
                // be found in CashLinksStorage. With cash links off, the number is passed to GetQr
                // as it stands.
                if (Settings.Default.use_cash_links)
                {
                    if (string.IsNullOrEmpty(cashLinkNumber))
                    {
                        if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                        {
                            cashLinkNumber = Settings.Default.default_cash_link;
                        } else
                        {
                            cashLinkNumber = viewManager.ShowChooserPopup("Выберите ссылку", VtbSbpPlugin.CashLinksStorage.GetData().Select(a => a.number).ToList(), a => a);
                            if (string.IsNullOrEmpty(cashLinkNumber))
                            {
                                throw new PaymentActionFailedException("Не выбрана кассовая ссылка");
                            }
                        }
                    }

                    if (!VtbSbpPlugin.CashLinksStorage.GetData().Any(a => a.number == cashLinkNumber))
                    {
                        viewManager.ShowErrorPopup("Не существует такой кассовой ссылки");
                        // Repeats until the cashier picks a number that exists in storage. An
                        // empty choice leaves the loop by throwing, so the loop cannot run forever
                        // without input.
                        while (true)
                        {
                            cashLinkNumber = viewManager.ShowChooserPopup("Выберите ссылку", VtbSbpPlugin.CashLinksStorage.GetData().Select(a => a.number).ToList(), a => a);
                            if (string.IsNullOrEmpty(cashLinkNumber))
                            {
                                throw new PaymentActionFailedException("Не выбрана кассовая ссылка");
                            }
                            if (VtbSbpPlugin.CashLinksStorage.GetData().Any(a => a.number == cashLinkNumber)) break;
                            viewManager.ShowErrorPopup("Не существует такой кассовой ссылки");
                        }
                    }
                }

                if (response == null)
                {
                    // An outside cancel that arrives before the bank is contacted stops here, so
                    // no QR order is created. keepInOrder true leaves the payment in the order.
                    if (cancel)
                    {
                        PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                        throw new PaymentActionFailedException("Операция отменена", true);
                    }

                    response = SBP.GetQr(order, sum, cashLinkNumber);
                }

                if (response == null)
                {
                    PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                    throw new PaymentActionFailedException("Нет связи с Втб", true);
                }

                if (response.data.code != "RQ00000")
                {
                    PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                    throw new PaymentActionFailedException(Regex.Unescape(response.data?.message?.Replace("%", "\\") ?? "OK").Replace('\u0010', ' '), true);
                }

                if (response != null)
                {
                    // The root element of the slip is fixed. The names of the elements before and
                    // after the QR come from the before_qr_size and after_qr_size settings, so
                    // those values must be valid XML names, or XElement throws and Pay fails
                    // through the general catch.
                    XElement doc = new XElement("doc");
                    XElement before = new XElement(Settings.Default.before_qr_size);
                    before.Add(new XElement("center", Settings.Default.before_qr_text));
                    XElement after = new XElement(Settings.Default.after_qr_size);
                    after.Add(new XElement("center", Settings.Default.after_qr_text));

                    doc.Add(before);
                    XElement qr = new XElement("qrcode", response.qr);
                    qr.SetAttributeValue("size", Settings.Default.qrsize);
                    doc.Add(qr);
                    doc.Add(after);

                    // Started before saving, printing and showing the QR, so that time also counts
                    // towards polling_timeout.
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    if (data == null) // не показываем заново qr-код и не печатаем чек снова, если плагин был перезапущен
                    {
                        data = new SbpData()
                        {
                            orderId = order.Id,
                            response = response,
                            sum = sum,
                            payInProcess = true,
                            fastfood = order.IsFastFoodOrder,
                            delivery = order.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryByClient || order.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryByCourier
                        };
                        VtbSbpPlugin.Storage.AddData(data);
                    }
                    // Saved in both cases, which also stores payInProcess = true for a reused
                    // record.
                    VtbSbpPlugin.Storage.Save();

                    // printed is set before printing and is stored by a later Save, at the latest
                    // in finally, so the slip for a record is printed only once across calls.
                    if (!data.printed && Settings.Default.print_on_receipt_printer)
                    {
                        data.printed = true;
                        PluginContext.Log.Info("Print receipt: " + JsonConvert.SerializeObject(doc));
                        ReceiptSlip slip = new ReceiptSlip() { Doc = doc };
                        printer.Print(slip);
                    }
                    Helper.Show(response.qr, sum);
                    // No wait window appears on the silent path, where viewManager is null. It is
                    // created on the WPF dispatcher thread, and any earlier one is closed first.
                    if (viewManager != null)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (wait_window != null)
                                wait_window.Close();
                            wait_window = new WaitWindow("Пожалуйста, подождите");
                            wait_window.Show();
                        }));
                    }

                    StateResponse stateResponse = null;
                    // Null state responses count against this budget over the whole poll, and a
                    // successful response does not refill it. The tenth null brings it to 0 and
                    // fails the payment. The log shows the count before it is decremented, so the
                    // first failure reads 10/10.
                    int try_count = 10;
                    do
                    {
                        // Each round waits fastfood_interval before anything else, for every kind
                        // of order. The timeout check sets cancel and leaves the loop, and the
                        // final verification below settles the outcome.
                        Thread.Sleep(Settings.Default.fastfood_interval);
                        if (sw.Elapsed > Settings.Default.polling_timeout)
                        {
                            cancel = true;
                            break;
                        }
                        stateResponse = SBP.GetState(new StateRequest() { qrcId = response.data.data.qrcId, paramsId = response.data.data.paramsId });

                        if (stateResponse == null)
                        {
                            PluginContext.Log.Info($"Failed on get order state. Tries remain {try_count}/10");
                            try_count -= 1;
                            if (try_count <= 0)
                            {
                                PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                                throw new PaymentActionFailedException("Не удалось получить статус банковского заказа. Нет связи с Втб-банком", true);
                            }
                        }
                        else
                        {
                            // OK is matched exactly, while canceled is matched without regard to
                            // case. Any other state that comes with code RQ00000 keeps the loop
                            // polling.
                            if (stateResponse.data.state == "OK")
                            {
                                break;
                            }

                            if (stateResponse.data.state?.ToLower() == "canceled")
                            {
                                // The CANCELED status is saved before throwing, so the next Pay
                                // for this order does not reuse this QR. Because keepInOrder is
                                // not set, the payment is not kept in the order.
                                data.status = OrderStatusEnum.CANCELED;
                                data.state = stateResponse.data;
                                VtbSbpPlugin.Storage.Save();
                                throw new PaymentActionFailedException("Оплата не прошла");
                            }

                            // A failed state request reports the state response's own message.
                            if (stateResponse.data?.code != "RQ00000")
                            {
                                throw new PaymentActionFailedException(Regex.Unescape(stateResponse.data?.message?.Replace("%", "\\") ?? "ERROR").Replace('\u0010', ' '));
                            }

                        }

                    } while (!cancel);

                    // Whatever ended the loop, the state is read again. If that read returns null,
                    // up to ten more reads are made with no pause between them, and after that the
                    // last polled response is used, which is null when the timeout came before any
                    // poll.
                    var verify = SBP.GetState(new StateRequest() { qrcId = response.data.data.qrcId, paramsId = response.data.data.paramsId });
                    try_count = 10;
                    if (verify == null)
                    {
                        var left_try_count = try_count;
                        for (; left_try_count > 0; left_try_count--)
                        {
                            verify = SBP.GetState(new StateRequest() { qrcId = response.data.data.qrcId, paramsId = response.data.data.paramsId });
                            if (verify != null) break;
                            PluginContext.Log.Info($"Failed on get order state after pay. Tries remain {left_try_count}/10");
                        }
                        verify = verify ?? stateResponse;
                        // Logged whenever the first verification read returned null, even if a
                        // retry later succeeded.
                        PluginContext.Log.Info($"Failed on get order state after pay");
                    }
                    // The bank may report the payment as done even though the cashier cancelled or
                    // the timeout expired. The payment is still saved as PAID so the record
                    // matches the bank. Then, if cancelled, the money is returned and the payment
                    // fails, kept in the order.
                    // With no state at all, the payment fails as cancelled.
                    if (verify?.data.state == "OK")
                    {
                        PluginContext.Log.Info("Order is paid");
                        data.status = OrderStatusEnum.PAID;
                        data.state = verify.data;
                        VtbSbpPlugin.Storage.Save();

                        if (cancel)
                        {
                            // A refund the bank refuses is shown instead: the guest has paid.
                            if (!SBP.CancelAndReturn(order.Id, out var err)) // если прошла отмена внешним образом (плагин перезапущен и тд)
                                throw new PaymentActionFailedException(err ?? "Невозможно выполнить возврат", true);
                            PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                            throw new PaymentActionFailedException("Операция отменена", true);
                        }

                        // A normal return is the only way this method reports success.
                        return;
                    } else
                    {
                        if (cancel && verify?.data.state == "NTST") // если время уже неоплачено, но кассовый запрос не сделан
                        {
                            // The refund result is ignored, so this path ends with the same
                            // failure message whether or not the refund worked.
                            if (Settings.Default.use_cash_links)
                                SBP.CancelAndReturn(order.Id, out _);
                        }
                        PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                        // Any final state other than OK ends here, including a null verify.
                        throw new PaymentActionFailedException("Операция отменена", true);
                    }
                } else
                {
                    PluginContext.Log.Info($"Throw PaymentActionFailedException with keepInOrder = {true}");
                    throw new PaymentActionFailedException("Операция отменена", true);
                }
            }
            catch (PaymentActionCancelledException pace)
            {
                PluginContext.Log.Info(pace.ToString());
                throw;
            } catch (PaymentActionFailedException pafe) 
            {
                PluginContext.Log.Info(pafe.ToString());
                throw;
            } catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
            finally
            {
                // payInProcess is cleared on every exit, so the saved state never shows a payment
                // in progress once Pay has returned or thrown. The QR display is always hidden,
                // and the wait window is closed on every way out.
                if (data?.payInProcess == true)
                {
                    data.payInProcess = false;
                    VtbSbpPlugin.Storage.Save();
                }
                if (viewManager != null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        wait_window?.Close();
                    }));
                }
                Helper.Hide();
            }
        }

        /// <summary>
        /// A record already marked PAID completes at once, with no call to the bank. Otherwise a
        /// silent payment is possible only through the default cash link, by running the full Pay
        /// with PluginContext.Operations and no view manager. For example, a record that is
        /// CANCELED with cash links off passes CanPaySilently but throws here.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently order " + order.Id.ToString() + " sum " + sum.ToString());
            var data = VtbSbpPlugin.Storage.GetData(order.Id);
            if (data?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info("PaySilently PAID");
                return;
            } else if (Settings.Default.use_cash_links && !string.IsNullOrEmpty(Settings.Default.default_cash_link))
            {
                Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
            } else
            {
                PluginContext.Log.Info(JsonConvert.SerializeObject(data));
                throw new PaymentActionFailedException("Order not paid");
            }
            
        }

        /// <summary>
        /// Refunds work by order id alone: sum and transactionId are not passed to
        /// SBP.CancelAndReturn. A missing order id or a missing stored record fails before the bank
        /// is contacted.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Return order " + orderId.ToString());

                if (!orderId.HasValue || VtbSbpPlugin.Storage.GetData(orderId.Value) == null)
                {
                    throw new PaymentActionFailedException("Отсутвуют данные для возврата");
                }

                if (!SBP.CancelAndReturn(orderId.Value, out var err))
                {
                    // When the refund call gives no error text, a fixed message is used.
                    throw new PaymentActionFailedException(err ?? "Невозможно выполнить возврат");
                }

            } 
            catch (PaymentActionFailedException pafe) 
            {
                PluginContext.Log.Info(pafe.ToString());
                throw;
            } 
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Same path as the normal return, with a null view manager.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Ignoring reference loops keeps Newtonsoft from throwing on a payment item whose
            // object graph refers back to itself.
            PluginContext.Log.Info("OnPaymentDeleted\r\n" + JsonConvert.SerializeObject(paymentItem, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));

            // The refund result is ignored, so deleting the payment goes ahead even when the bank
            // refuses the cancel.
            SBP.CancelAndReturn(order.Id, out _);

        }
    }
}

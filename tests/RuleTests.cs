/*
 * Checks single rules against the shared fixture: how a bill's sum treats other payments,
 * cancelling and refunding through SBP.CancelAndReturn, reuse of the OAuth token, cash link
 * activation, the refusals in CollectData and PaySilently, and the timer's cancellation. Several
 * tests set up a case by changing the record that Plugin.Storage.GetData returns (its sum, status
 * or start time). The assertions that follow show the plugin reading that same object. A test that
 * changes the culture, a setting or a static field puts it back in a finally block.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.VtbSbpPlugin;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;
using static VtbSbpPlugin.Tests.PluginFixture;
using Plugin = Resto.Front.Api.VtbSbpPlugin.VtbSbpPlugin;

namespace VtbSbpPlugin.Tests
{
  /// <summary>The rules the jobs rest on: sums, cancel and refund, the token, cash links, silent payment, expiry.</summary>
  [Collection("plugin")]
  public class RuleTests
  {
    readonly PluginFixture f;
    public RuleTests(PluginFixture fixture) { f = fixture; }

    [Fact]
    public void BillSum_SubtractsPaymentsBeforeThePluginsItem_AndNotThoseAfterIt()
    {
      var cashFirst = f.Front.NewOrder(1000);
      f.Front.AddPayment(cashFirst, "cash", 200);
      // With 1000 due and 200 already paid in cash, the QR is expected to hold 800.
      Assert.Equal("Paid 800.00", PayerPays(Qr(f.Front.Bill(cashFirst))));

      var sbpBetween = f.Front.NewOrder(1000);
      f.Front.AddPayment(sbpBetween, "cash", 200);
      f.Front.AddPayment(sbpBetween, "sbp", 500);
      f.Front.AddPayment(sbpBetween, "cash", 300);
      // With cash 200, SBP 500 and cash 300 on 1000, the QR is expected to hold 500, the SBP
      // item's sum.
      Assert.Equal("Paid 500.00", PayerPays(Qr(f.Front.Bill(sbpBetween))));
    }

    [Fact]
    public void CancelAndReturn_CancelsUnpaidQrs_RefundsPaidOnes_AndReportsARefusal()
    {
      // An order id with no record gives false.
      Assert.False(SBP.CancelAndReturn(Guid.NewGuid(), out var error));

      var unpaid = f.Front.NewOrder(10);
      var qr = Qr(f.Front.Bill(unpaid));
      Assert.True(SBP.CancelAndReturn(unpaid.Id, out error));
      Assert.Equal(OrderStatusEnum.CANCELED, Plugin.Storage.GetData(unpaid.Id).status);
      // A second call on the record that is already cancelled still reports success.
      Assert.True(SBP.CancelAndReturn(unpaid.Id, out error));

      var paid = f.PaidOrder(20);
      var data = Plugin.Storage.GetData(paid.Id);
      // The test raises the stored sum to 25 by hand. The bank then refuses a refund of 25 against
      // the 20 paid, its message comes back as error, and the record stays PAID.
      data.sum = 25;
      Assert.False(SBP.CancelAndReturn(paid.Id, out error));
      Assert.Equal("Refund 25 exceeds 20", error);
      Assert.Equal(OrderStatusEnum.PAID, data.status);
      data.sum = 20;
      Assert.True(SBP.CancelAndReturn(paid.Id, out error));
      Assert.Equal(OrderStatusEnum.CANCELED, data.status);
    }

    [Fact]
    public void Token_IsReusedUntilItExpires()
    {
      // The fixture's bank issues tokens for 2 seconds but honours them for 7. Sleeping 2.1
      // seconds first makes sure any token the plugin already holds has expired, so the next call
      // fetches a new one and the call after it reuses it.
      Thread.Sleep(2100);
      SBP.GenerateCashLinks(null);
      var issued = f.Bank.TokensIssued;
      SBP.GenerateCashLinks(null);
      Assert.Equal(issued, f.Bank.TokensIssued);
      // The bank would still accept the old token here, so a new one can only come from the plugin
      // judging expiry by expires_in. TokensIssued only grows, so an increase means a new token.
      Thread.Sleep(2100);
      Assert.NotNull(SBP.GenerateCashLinks(null));
      Assert.True(f.Bank.TokensIssued > issued);
    }

    [Fact]
    public void CashLink_IsActivatedForTheSumWithADotAndTwoDecimals_PolledAndDeactivated()
    {
      var culture = Thread.CurrentThread.CurrentCulture;
      Settings["use_cash_links"] = true;
      try
      {
        // ru-RU writes 100.5 as "100,50", but the bank accepts only digits, a dot and two
        // decimals. "Paid 100.50" therefore shows the sum was sent in invariant form.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
        var link = SBP.GenerateCashLinks(null);
        // The link is added to the plugin's own list as number 7 and made the default, so the
        // bill's last center line names it.
        Plugin.CashLinksStorage.GetData().Add(new CashLink { number = "7", response = link });
        Settings.default_cash_link = "7";

        var order = f.Front.NewOrder(100.5m);
        f.Front.AddPayment(order, "sbp", 100.5m);
        Assert.Equal("Ссылка для оплаты: 7", f.Front.Bill(order).Elements("center").Last().Value);
        Assert.Equal("Paid 100.50", PayerPays(link.qr));
        WaitFor(() => order.Status == OrderStatus.Closed);

        var unpaid = f.Front.NewOrder(5);
        f.Front.Bill(unpaid);
        Assert.True(SBP.CancelAndReturn(unpaid.Id, out _));
        // A new activation for 5 was started by the bill. "Nothing to pay" shows CancelAndReturn
        // ended it; otherwise the payer would get "Paid 5.00".
        Assert.Equal("Nothing to pay", PayerPays(link.qr));
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = culture;
        Settings["use_cash_links"] = false;
        Settings.default_cash_link = "";
        // CashLinkNumber is static, so it is cleared for later tests.
        Plugin.CashLinkNumber = null;
      }
    }

    [Fact]
    public void CollectData_RefusesASecondPaymentOfThePluginsType()
    {
      var order = f.Front.NewOrder(10);
      f.Front.AddPayment(order, "sbp", 10);
      // A second SBP payment on the same order is expected to be refused.
      Assert.Throws<PaymentActionCancelledException>(() => f.Front.AddPayment(order, "sbp", 10));
    }

    [Fact]
    public void PaySilently_AcceptsAPaidRecord_AndRefusesAnUnpaidOne()
    {
      var order = f.Front.NewOrder(15);
      f.Front.AddPayment(order, "sbp", 15);
      f.Front.Bill(order);
      Assert.Throws<PaymentActionFailedException>(() => f.Front.PaySilently(order));
      // Only after the record is marked PAID by hand is silent payment expected to succeed.
      Plugin.Storage.GetData(order.Id).status = OrderStatusEnum.PAID;
      Assert.True(f.Front.PaySilently(order));
    }

    [Fact]
    public void Timer_CancelsADeclinedQr_AndOnePastThePollingTimeout()
    {
      var declined = f.Front.NewOrder(11);
      // The bank marks a declined QR CANCELED; the plugin's timer is expected to follow within
      // WaitFor's ten seconds.
      PayerPays(Qr(f.Front.Bill(declined)), decline: true);
      WaitFor(() => Plugin.Storage.GetData(declined.Id).status == OrderStatusEnum.CANCELED);

      var expired = f.Front.NewOrder(12);
      f.Front.Bill(expired);
      // Moving the start back by polling_timeout plus one second puts the record past the timeout
      // without waiting for it.
      Plugin.Storage.GetData(expired.Id).started = DateTime.Now - Settings.polling_timeout - TimeSpan.FromSeconds(1);
      WaitFor(() => Plugin.Storage.GetData(expired.Id).status == OrderStatusEnum.CANCELED);
    }
  }
}

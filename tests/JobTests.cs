/*
 * Drives each of the plugin's jobs end to end on one shared fixture: one plugin, one front, one
 * bank with two-second tokens, and one customer display, with tests run one at a time. Each test
 * makes fresh orders, so the plugin's records, keyed by order id, do not collide. A test acts as
 * the cashier through the front and as the payer through PayerPays, which POSTs to a QR's payload.
 * The bank's reply text ("Paid 120.00", "Nothing to pay") shows which sum, if any, the QR held.
 * Tests that switch a static mode or setting put the fixture's value back in a finally block,
 * because later tests share the same plugin.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.VtbSbpPlugin;
using System;
using System.IO;
using System.Linq;
using Xunit;
using static VtbSbpPlugin.Tests.PluginFixture;
using Plugin = Resto.Front.Api.VtbSbpPlugin.VtbSbpPlugin;

namespace VtbSbpPlugin.Tests
{
  /// <summary>One test a job, driven through the stand-in front as a cashier drives it.</summary>
  [Collection("plugin")]
  public class JobTests
  {
    readonly PluginFixture f;
    public JobTests(PluginFixture fixture) { f = fixture; }

    [Fact]
    public void Start_CreatesTheStoragesAndRegistersEveryPart()
    {
      // The fixture started the plugin once; both storage files are expected in the front's data
      // storage folder after that start.
      Assert.True(File.Exists(Path.Combine(f.Front.GetDataStorageDirectoryPath(), "data.json")));
      Assert.True(File.Exists(Path.Combine(f.Front.GetDataStorageDirectoryPath(), "cashlibks.json")));
      Assert.Equal("VtbSbp", f.Front.Processor.PaymentSystemKey);
      Assert.Single(f.Front.ChequeProcessors);
      // The keys are sorted before comparing, so the order in which the plugin registers its
      // operations does not matter.
      Assert.Equal(new[] { "CancelSBPPayment", "GetSbpPaymentUrl", "GetSbpPrepaymentPaymentUrl", "SmartGetSbpPaymentUrl" }, f.Front.ExternalOperations.Keys.OrderBy(k => k));
      // Two buttons are expected because the fixture set use_fz54 and use_cash_links before the
      // plugin started.
      Assert.Equal(2, f.Front.MenuButtons.Count);
    }

    [Fact]
    public void Bill_FooterHoldsAQrThatTheBankIssuedForTheOrdersSum()
    {
      var order = f.Front.NewOrder(120);
      // Qr takes the text of the document's only qrcode element; Single throws if the bill holds
      // none or more than one.
      var qr = Qr(f.Front.Bill(order));
      Assert.Equal(OrderStatusEnum.NEW, Plugin.Storage.GetData(order.Id).status);
      // The bank prints the QR's amount with two decimals, so "Paid 120.00" shows the QR was
      // issued for the whole order sum of 120.
      Assert.Equal("Paid 120.00", PayerPays(qr));
    }

    [Fact]
    public void BillCancelled_CancelsTheQr()
    {
      var order = f.Front.NewOrder(30);
      f.Front.Bill(order);
      f.Front.CancelBill(order);
      Assert.Equal(OrderStatusEnum.CANCELED, Plugin.Storage.GetData(order.Id).status);
    }

    [Fact]
    public void CashChequeInFz54Mode_AddsTheQrAfterTheCheque_AndTheChequeHookShowsItAgain()
    {
      // use_fz54 is a static field and qr_display_type a shared setting; both go back to false and
      // 0 in the finally block so later tests see the fixture's mode.
      Plugin.use_fz54 = true;
      Settings["qr_display_type"] = 2;
      try
      {
        var order = f.Front.NewOrder(70);
        f.Front.AddPayment(order, "sbp", 70);
        // In this mode the QR is read from the cheque document; the order is never billed.
        var qr = Qr(f.Front.Cheque(order));
        // The customer display shows the caption followed by the sum, here 70.
        Assert.Equal("Оплата по QR-коду СБП 70", f.Display.Shown);
        Assert.Equal("Paid 70.00", PayerPays(qr));
      }
      finally
      {
        Plugin.use_fz54 = false;
        Settings["qr_display_type"] = 0;
      }
    }

    [Fact]
    public void OrderDeleted_CancelsTheQr()
    {
      var order = f.Front.NewOrder(40);
      f.Front.Bill(order);
      f.Front.Delete(order);
      Assert.Equal(OrderStatusEnum.CANCELED, Plugin.Storage.GetData(order.Id).status);
    }

    [Fact]
    public void CafeSessionOpening_DropsAllRecords()
    {
      var order = f.Front.NewOrder(50);
      f.Front.Bill(order);
      f.Front.OpenSession();
      // Opening a cafe session empties the whole storage, including the record Bill just made, so
      // no test can rely on records left behind by another test.
      Assert.Empty(Plugin.Storage.GetAllData());
    }

    [Fact]
    public void PayScreen_RefusesSilentPayment()
    {
      var order = f.Front.NewOrder(60);
      f.Front.Bill(order);
      // ScreenChanged is fed like an observable. While the pay screen is current, silent payment
      // is refused; pushing a plain Screen allows it again and leaves that state in place for
      // later tests.
      f.Front.ScreenChanged.OnNext(new Front.OrderPayScreen());
      Assert.False(f.Front.Processor.CanPaySilently(60, order.Id, f.Front.Sbp.Id, f.Front.Till));
      f.Front.ScreenChanged.OnNext(new Front.Screen());
      Assert.True(f.Front.Processor.CanPaySilently(60, order.Id, f.Front.Sbp.Id, f.Front.Till));
    }

    [Fact]
    public void Timer_ClosesAPaidOrderThroughPayOrder()
    {
      // Nothing in the test calls PayOrder: PaidOrder waits up to ten seconds for the order to
      // close after the payer has paid.
      var order = f.PaidOrder(100);
      Assert.Equal(PaymentItemStatus.Processed, order.Items.Single().Status);
      Assert.Equal(OrderStatusEnum.PAID, Plugin.Storage.GetData(order.Id).status);
    }

    [Fact]
    public void ExternalOperations_GiveTheOrdersQr_AndAPaidPrepaymentIsProcessed()
    {
      var order = f.Front.NewOrder(90);
      var smart = (string)f.Front.Operation("SmartGetSbpPaymentUrl", order.Id.ToString());
      // Both operations are expected to return the same string for one order, so asking twice does
      // not issue a second QR.
      Assert.Equal(smart, f.Front.Operation("GetSbpPaymentUrl", order.Id.ToString()));

      var prepaid = f.Front.NewOrder(200);
      // The input asks for 50 on an order of 200; "Paid 50.00" shows the QR holds the prepayment
      // sum, not the order sum.
      var qr = (string)f.Front.Operation("GetSbpPrepaymentPaymentUrl", "{\"orderId\":\"" + prepaid.Id + "\",\"sum\":50}");
      Assert.Equal("Paid 50.00", PayerPays(qr));
      // WaitFor polls every 50 ms for up to ten seconds. Afterwards the order must have exactly
      // one item of 50 and stay New, because 150 is still unpaid.
      WaitFor(() => prepaid.Items.Any(i => i.Status == PaymentItemStatus.Processed));
      Assert.Equal(50, prepaid.Items.Single().Sum);
      Assert.Equal(OrderStatus.New, prepaid.Status);

      f.Front.Operation("CancelSBPPayment", "");
      // cancel is a static flag and is not reset here.
      Assert.True(VtbSbpPaymentProcessor.cancel);
    }

    [Fact]
    public void Menu_GeneratesCashLinksAtTheBank_AndSetsAndResetsTheDefault()
    {
      // The menu's prompts read these lines in turn; afterwards the test expects two links,
      // numbered A1 and B2.
      f.Front.View.Input = new StringReader("1\n2\nA1\nB2\n");
      // Opening the links' folder in a file manager has no handler under Mono.
      Assert.IsType<System.ComponentModel.Win32Exception>(Record.Exception(() => f.Front.Menu(1)));
      var links = new Storage<System.Collections.Generic.List<CashLink>>("cashlibks.json").GetData();
      Assert.Equal(new[] { "A1", "B2" }, links.Select(l => l.number));
      // The bank answers "Nothing to pay" for a cash link that has no activation, so each link is
      // expected to be registered but not yet activated.
      Assert.All(links, l => Assert.Equal("Nothing to pay", PayerPays(l.response.qr)));

      f.Front.View.Input = new StringReader("A1\n");
      f.Front.Menu(2);
      Assert.Equal("A1", Settings.default_cash_link);
      f.Front.View.Input = new StringReader("2\n");
      // Answering "2" at the same menu is expected to clear the default to an empty string.
      f.Front.Menu(2);
      Assert.Equal("", Settings.default_cash_link);

      // A link that the bank does not register, its retry declined, is not kept.
      var server = Settings.server;
      // FreePort closes its listener before returning, so nothing answers on this port and every
      // request the plugin sends to the bank fails. The real server is restored in the finally
      // block.
      Settings["server"] = $"http://127.0.0.1:{FreePort()}/";
      try
      {
        f.Front.View.Input = new StringReader("2\n1\nQRC1\nn\nC1\n");
        f.Front.Menu(1);
      }
      finally
      {
        Settings["server"] = server;
      }
      // The file is expected to be empty afterwards, holding neither the failed link nor the A1
      // and B2 links saved earlier.
      Assert.Empty(new Storage<System.Collections.Generic.List<CashLink>>("cashlibks.json").GetData());
    }

    [Fact]
    public void PaymentAdded_TakesTheQrSum_AndDeletingItCancelsTheQr()
    {
      var order = f.Front.NewOrder(100);
      f.Front.Bill(order);
      var item = f.Front.AddPayment(order, "sbp", 40);
      // A payment of 40 is entered on an order billed for 100, and the item is expected to carry
      // the QR's 100 instead.
      Assert.Equal(100, item.Sum);
      f.Front.RemovePayment(order);
      Assert.Equal(OrderStatusEnum.CANCELED, Plugin.Storage.GetData(order.Id).status);
    }

    [Fact]
    public void Return_RefundsThePaymentAtTheBank()
    {
      var order = f.PaidOrder(80);
      f.Front.Return(order);
      var data = Plugin.Storage.GetData(order.Id);
      Assert.Equal(OrderStatusEnum.CANCELED, data.status);
      // Refunding 1 more from the same transaction is refused with a remainder of 0, that is 80
      // paid minus 80 refunded, which shows Return refunded the full 80.
      Assert.Equal("Refund 1 exceeds 0", SBP.Cancel(new CancelRequest { amount = 1, transactionId = data.state.transactionId }).message);
    }

    [Fact]
    public void CustomerDisplay_ShowsTheBillsQrImage_AndHidesIt()
    {
      Settings["qr_display_type"] = 2;
      try
      {
        f.Front.Bill(f.Front.NewOrder(35));
        Assert.Equal("Оплата по QR-коду СБП 35", f.Display.Shown);
        // A GIF file starts with the bytes "GIF8", so the image written into the display's folder
        // is a GIF.
        Assert.Equal("GIF8", new string(File.ReadAllBytes(Path.Combine(f.Folder, "qr.gif")).Take(4).Select(b => (char)b).ToArray()));
        Helper.Hide();
        Assert.Null(f.Display.Shown);
      }
      finally
      {
        Settings["qr_display_type"] = 0;
      }
    }
  }
}

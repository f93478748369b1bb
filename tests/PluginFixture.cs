using Resto.Front.Api.VtbSbpPlugin.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VtbSbpPlugin.Tests
{
  /// <summary>
  /// The plugin keeps static state, so it is created once for the run, as the stand-in front
  /// creates it, against the bank and customer display stand-ins on free loopback ports. It is
  /// started in fz54 and cash-link mode so that every subscription and menu button exists; the
  /// tests then switch the modes they need.
  /// </summary>
  public class PluginFixture
  {
    public readonly Front.Front Front;
    public readonly VtbQrApi.Bank Bank;
    public readonly CustomerDisplay.Display Display;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "vtbsbp-tests-" + Guid.NewGuid());
    internal static Settings Settings => Settings.Default;

    public PluginFixture()
    {
      var bankUrl = $"http://127.0.0.1:{FreePort()}/";
      Bank = new VtbQrApi.Bank(bankUrl, 2);
      Bank.Start();
      var displayUrl = $"http://127.0.0.1:{FreePort()}";
      Display = new CustomerDisplay.Display(displayUrl, Directory.CreateDirectory(Folder).FullName);
      Display.Start();

      Settings["server"] = bankUrl;
      Settings["oauth_server"] = bankUrl + "oauth/token";
      Settings["customer_qr_url"] = displayUrl;
      Settings["interval"] = TimeSpan.FromMilliseconds(200);
      Settings["use_fz54"] = true;
      Settings["use_cash_links"] = true;
      Settings.default_cash_link = "";

      Front = new Front.Front(Path.Combine(Folder, "data"));
      // The constructor's last step starts WPF's dispatcher, which Mono lacks.
      Assert.Throws<FileNotFoundException>(() => new Resto.Front.Api.VtbSbpPlugin.VtbSbpPlugin());
      Settings["use_cash_links"] = false;
      Resto.Front.Api.VtbSbpPlugin.VtbSbpPlugin.use_fz54 = false;
      Front.OpenSession();
    }

    /// <summary>An order paid through the plugin's QR: billed, paid by the payer, closed by the timer.</summary>
    public Front.Order PaidOrder(decimal sum)
    {
      var order = Front.NewOrder(sum);
      Front.AddPayment(order, "sbp", sum);
      PayerPays(Qr(Front.Bill(order)));
      WaitFor(() => order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed);
      return order;
    }

    public static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>The payer's side: POST to the QR's payload pays it, with ?decline declines it.</summary>
    public static string PayerPays(string payload, bool decline = false) =>
      new WebClient().UploadString(payload + (decline ? "?decline" : ""), "");

    public static string Qr(XElement doc) => doc.Descendants("qrcode").Single().Value;

    public static void WaitFor(Func<bool> condition, int seconds = 10)
    {
      for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(50))
        Assert.True(DateTime.Now < end, "timed out");
    }
  }

  [CollectionDefinition("plugin")]
  public class PluginCollection : ICollectionFixture<PluginFixture> { }
}

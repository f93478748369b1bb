// Stand-in for the POS front: the start. Creates the plugin and reads the cashier's commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Front
{
  public static class Program
  {
    const string Commands = "order SUM [fastfood|delivery], payment N cash|sbp SUM, remove-payment N, bill N, cancel-bill N, cheque N, " +
      "pay N, pay-silently N, close N, delete N, return N, session, screen pay|other, menu [K], op NAME ARG, orders, wait SECONDS, quit";

    public static void Main(string[] args)
    {
      var front = new Front(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
      Resto.Front.Api.VtbSbpPlugin.VtbSbpPlugin plugin = null;
      Report(() => plugin = new Resto.Front.Api.VtbSbpPlugin.VtbSbpPlugin());
      Console.WriteLine("front ready: " + Commands);
      string line;
      while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
      {
        if (line.Trim().Length > 0) Report(() => Execute(front, line.Trim().Split(new[] { ' ' }, 3)));
      }
      Report(() => plugin?.Dispose());
    }

    /// <summary>Runs one step and prints what the plugin threw, as the front shows it to the cashier.</summary>
    static void Report(Action step)
    {
      try { step(); }
      catch (Exception ex) { Console.WriteLine($"error: {ex.GetType().Name}: {ex.Message}"); }
    }

    static void Execute(Front front, string[] words)
    {
      Order Order() => front.Find(int.Parse(words[1]));
      decimal Sum(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
      switch (words[0])
      {
        case "order": Console.WriteLine(front.NewOrder(Sum(words[1]), words.ElementAtOrDefault(2))); break;
        case "payment":
          var kind = words[2].Split(' ');
          front.AddPayment(Order(), kind[0], Sum(kind[1]));
          Console.WriteLine(Order());
          break;
        case "remove-payment": front.RemovePayment(Order()); break;
        case "bill": front.Bill(Order()); break;
        case "cancel-bill": front.CancelBill(Order()); break;
        case "cheque": front.Cheque(Order()); break;
        case "pay": front.Pay(Order()); Console.WriteLine("paid"); break;
        case "pay-silently": Console.WriteLine(front.PaySilently(Order()) ? "paid silently" : "cannot pay silently"); break;
        case "close": front.PayOrder(Order(), true, front.Till); break;
        case "delete": front.Delete(Order()); break;
        case "return": front.Return(Order()); Console.WriteLine("returned"); break;
        case "session": front.OpenSession(); break;
        case "screen": front.ScreenChanged.OnNext(words[1] == "pay" ? (Resto.Front.Api.Data.Screens.IScreen)new OrderPayScreen() : new Screen()); break;
        case "menu": front.Menu(words.Length > 1 ? int.Parse(words[1]) : (int?)null); break;
        case "op": Console.WriteLine(front.Operation(words[1], words.ElementAtOrDefault(2)) ?? "(null)"); break;
        case "orders": front.Orders.ForEach(Console.WriteLine); break;
        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture))); break;
        default: Console.WriteLine("commands: " + Commands); break;
      }
    }
  }
}

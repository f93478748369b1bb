// Stand-in for VTB's QR API and its OAuth server: state in memory, answers the calls the plugin makes.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VtbQrApi
{
  public class Bank
  {
    /// <summary>A QR: dynamic (one sum) or a cash link (a sum per activation, paramsId).</summary>
    class Qr
    {
      public string QrcId, ParamsId, State = "NTST", TransactionId;
      public bool CashLink;
      public decimal Amount;
    }

    class Payment
    {
      public decimal Paid, Refunded;
    }

    readonly HttpListener listener = new HttpListener();
    readonly string prefix;
    readonly int tokenSeconds;
    readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
    readonly Dictionary<string, Qr> qrs = new Dictionary<string, Qr>();
    readonly Dictionary<string, Payment> payments = new Dictionary<string, Payment>();

    public int TokensIssued => tokens.Count;

    public Bank(string prefix, int tokenSeconds)
    {
      this.prefix = prefix.TrimEnd('/') + "/";
      this.tokenSeconds = tokenSeconds;
      listener.Prefixes.Add(this.prefix);
    }

    public void Start()
    {
      listener.Start();
      listener.BeginGetContext(OnRequest, null);
    }

    public void Stop() => listener.Close();

    void OnRequest(IAsyncResult ar)
    {
      HttpListenerContext ctx;
      try { ctx = listener.EndGetContext(ar); }
      catch (Exception) { return; }
      listener.BeginGetContext(OnRequest, null);

      var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
      var path = ctx.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length).Trim('/');
      Console.WriteLine($"{ctx.Request.HttpMethod} /{path}{ctx.Request.Url.Query} {body}");
      int status = 200;
      object reply;
      lock (qrs)
      {
        try { reply = Answer(path, ctx.Request, body, ref status); }
        catch (Exception ex) { status = 400; reply = new { code = "RQ00400", message = ex.Message }; }
      }
      var bytes = Encoding.UTF8.GetBytes(reply as string ?? JsonConvert.SerializeObject(reply));
      ctx.Response.StatusCode = status;
      ctx.Response.ContentType = reply is string ? "text/plain; charset=utf-8" : "application/json";
      ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
      ctx.Response.Close();
    }

    static object Fail(string message) => new { code = "RQ00400", message };

    object Answer(string path, HttpListenerRequest request, string body, ref int status)
    {
      if (path == "oauth/token")
      {
        var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""));
        if (!form.TryGetValue("grant_type", out var grant) || grant != "client_credentials" || string.IsNullOrEmpty(form["client_id"]))
        {
          status = 400;
          return new { error = "invalid_request", message = "client_credentials with client_id expected" };
        }
        var token = Guid.NewGuid().ToString("N");
        // Honoured a few seconds past expires_in, for the two sides' clocks.
        tokens[token] = DateTime.Now.AddSeconds(tokenSeconds + 5);
        return new { access_token = token, token_type = "Bearer", expires_in = tokenSeconds };
      }

      if (path.StartsWith("pay/"))
        return PayerPays(path.Substring(4), request.Url.Query.Contains("decline"));

      var auth = request.Headers["Authorization"] ?? "";
      if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out var expires) || expires < DateTime.Now)
      {
        status = 401;
        return new { code = "RQ00401", message = "No live token" };
      }

      var json = JObject.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
      Qr qr = null;
      var qrcId = (string)json["qrcId"] ?? (string)json["cashLink"];
      if (qrcId != null) qrs.TryGetValue(qrcId, out qr);
      switch (path)
      {
        case "qr/dynamics":
          qr = New(false, (decimal)json["amount"]);
          return new { code = "RQ00000", message = "OK", data = new { qrcId = qr.QrcId, payload = Payload(qr), status = "CREATED" } };
        case "qr/dynamics/info":
          if (qr == null || qr.CashLink) return Fail("Unknown qrcId " + qrcId);
          return new { code = "RQ00000", state = qr.State, transactionId = qr.TransactionId };
        case "qr/cash":
          if (qr == null)
          {
            qr = New(true, 0);
            if (qrcId != null) { qrs.Remove(qr.QrcId); qr.QrcId = qrcId; qrs[qrcId] = qr; }
          }
          return new { code = "RQ00000", message = "OK", data = new { qrcId = qr.QrcId, payload = Payload(qr) } };
        case "qr/cash/activate":
          var amount = (string)json["amount"];
          if (qr == null || !qr.CashLink) return new { errorMessage = "Unknown cash link " + qrcId };
          if (amount == null || !Regex.IsMatch(amount, @"^\d+\.\d{2}$")) return new { errorMessage = "Amount must be like 123.45: " + amount };
          qr.Amount = decimal.Parse(amount, CultureInfo.InvariantCulture);
          qr.ParamsId = "AP" + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpper();
          qr.State = "NTST";
          qr.TransactionId = null;
          return new { code = "RQ00000", data = new { qrcId = qr.QrcId, paramsId = qr.ParamsId } };
        case "qr/cash/status":
          if (qr == null || !qr.CashLink || qr.ParamsId == null || qr.ParamsId != (string)json["paramsId"]) return Fail("Unknown activation " + qrcId);
          return new { code = "RQ00000", qState = qr.State, transactionId = qr.TransactionId };
        case "qr/cash/deactivate":
          if (qr == null || !qr.CashLink) return Fail("Unknown cash link " + qrcId);
          if (qr.State == "NTST") qr.State = "CANCELED";
          return new { code = "RQ00000", message = "OK" };
        case "qr/refund":
          var id = (string)json["originalPaymentId"];
          var sum = (decimal)json["amount"];
          if (id == null || !payments.TryGetValue(id, out var payment)) return Fail("Unknown payment " + id);
          if (sum <= 0 || sum > payment.Paid - payment.Refunded) return Fail($"Refund {sum} exceeds {payment.Paid - payment.Refunded}");
          payment.Refunded += sum;
          return new { code = "RQ00000", state = "OK" };
      }
      status = 404;
      return Fail("Unknown path " + path);
    }

    Qr New(bool cashLink, decimal amount)
    {
      var qr = new Qr { QrcId = (cashLink ? "AS" : "AD") + Guid.NewGuid().ToString("N").ToUpper(), CashLink = cashLink, Amount = amount };
      qrs[qr.QrcId] = qr;
      return qr;
    }

    /// <summary>
    /// The payer is played through this server's own pay/ path, so a test can pay or decline a QR
    /// with a plain POST to its payload; a real SBP payload is instead a link of the national
    /// payment system that the payer's banking app opens, and the real bank API has no call that
    /// pays a QR.
    /// </summary>
    string Payload(Qr qr) => prefix + "pay/" + qr.QrcId;

    /// <summary>The payer's side: pays what the QR holds now, or declines it.</summary>
    string PayerPays(string qrcId, bool decline)
    {
      if (!qrs.TryGetValue(qrcId, out var qr) || qr.State != "NTST" || (qr.CashLink && qr.ParamsId == null))
        return "Nothing to pay";
      if (decline)
      {
        qr.State = "CANCELED";
        return "Declined";
      }
      qr.State = "OK";
      qr.TransactionId = "T" + Guid.NewGuid().ToString("N").ToUpper();
      payments[qr.TransactionId] = new Payment { Paid = qr.Amount };
      return "Paid " + qr.Amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    static void Main(string[] args)
    {
      var bank = new Bank(args.Length > 0 ? args[0] : "http://127.0.0.1:5001/", args.Length > 1 ? int.Parse(args[1]) : 3600);
      bank.Start();
      Console.WriteLine("VTB QR API stand-in on " + bank.prefix + "; Enter stops it");
      if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }
  }
}

/*
 * Client for the bank's fast-payment QR API. Every call goes through Send, which posts JSON with a
 * bearer token and returns the reply body, or null on any failure. The use_cash_links setting
 * picks one of two modes: activating a preregistered cash-link QR for each amount, or creating a
 * dynamic QR per payment. Status and cancel calls follow the same choice. CancelAndReturn updates
 * the order's stored payment record and saves it.
 */
using Newtonsoft.Json;
using Resto.Front.Api.VtbSbpPlugin.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public static class SBP
  {
    static string _token;
    static DateTime _expires;
    /// <summary>
    /// _expires starts at DateTime.MinValue, so the first read fetches a token. A reply with
    /// expires_in 3600 keeps the token for an hour. A failed fetch returns null and leaves the
    /// cache as it was. A reply without these fields sets _expires to now, so the next read tries
    /// again.
    /// </summary>
    static string Token
    {
      get
      {
        if (DateTime.Now > _expires)
        {
          var tokenResponse = GetToken();
          if (tokenResponse == null)
            return null;
          _token = tokenResponse.access_token;
          _expires = DateTime.Now.AddSeconds(tokenResponse.expires_in);
        }
        return _token;
      }
    }

    private static TokenResponse GetToken()
    {
            try
            {
                var client = new HttpClient();
                var form = new System.Collections.Generic.Dictionary<string, string>
                {
                    {"grant_type", "client_credentials"},
                    {"client_id", Settings.Default.client_id},
                    {"client_secret", Settings.Default.client_secret},
                };
                var content = new FormUrlEncodedContent(form);
                PluginContext.Log.Info(Settings.Default.oauth_server);
                PluginContext.Log.Info(form.Select(x => x.Key + "=" + (x.Key == "client_secret" ? "***" : x.Value)).Aggregate((a, b) => a + "&" + b));
                var resultResponse = client.PostAsync(
                  Settings.Default.oauth_server,
                  content).Result;
                // Blocks on the async calls. The body is deserialized whatever the status code;
                // the status code is only logged.
                var result = resultResponse.Content.ReadAsStringAsync().Result;
                PluginContext.Log.Info(resultResponse.StatusCode.ToString());
                return JsonConvert.DeserializeObject<TokenResponse>(result);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
    }

    /// <summary>
    /// Returns true once the payment is canceled, or when it was already marked CANCELED; in that
    /// case nothing is sent. Returns false when the order has no stored record or reply. error is
    /// set only on a rejected or failed refund.
    /// </summary>
    public static bool CancelAndReturn(Guid id, out string error)
    {
      error = null;
      try
      {
        var data = VtbSbpPlugin.Storage.GetData(id);
        if (data == null)
          return false;

        if (data.response == null)
          return false;

        if (data.status == OrderStatusEnum.CANCELED)
          return true;

        // When no status reply is stored, the QR is deactivated instead of refunded: a cash link
        // is deactivated at the bank, while a dynamic QR is only marked canceled locally.
        if (data.state == null)
        {
          if (Settings.Default.use_cash_links && Send(new { data.response.data.data.qrcId }, "POST", "/qr/cash/deactivate") == null)
            return false;
          data.status = OrderStatusEnum.CANCELED;
          VtbSbpPlugin.Storage.Save();
          return true;
        }

        // Refunds the full stored sum. It uses the status reply's transaction id and falls back to
        // the creation reply's transactionCode.
        var result = Cancel(new CancelRequest() { amount = data.sum, transactionId = data.state.transactionId ?? data.response.data.data.transactionCode });
        if (result?.state != "OK" && result?.state != "CREATED")
        {
          // Any reply state other than OK or CREATED, including a null reply, sets error. The %
          // signs become backslashes before unescaping, so %n turns into a newline, and a missing
          // message gives the default text.
          error = Regex.Unescape(result?.message?.Replace("%", "\\") ?? "Ошибка").Replace("\u0010", " ");
          return false;
        }
        if (result != null) {
          data.status = OrderStatusEnum.CANCELED;
          VtbSbpPlugin.Storage.Save();
        }
        return result != null;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());

        return false;
      }

    }

    public static GetQrResponse Cancel(CancelRequest request)
    {
      return JsonConvert.DeserializeObject<GetQrResponse>(
        Send(new
        {
          originalPaymentId = request.transactionId,
          currency = "RUB",
          amount = request.amount
        },
        "POST",
        "/qr/refund")
        );
    }

    /// <summary>
    /// Returns null on any failure: an error reply, a failed request, or no stored cash link with
    /// the given number, which ends in the catch.
    /// </summary>
    internal static QrResponse GetQr(Front.Api.Data.Orders.IOrder order, decimal sum, string number)
    {
      try
      {
        if (Settings.Default.use_cash_links)
        {
            var sbpData = VtbSbpPlugin.CashLinksStorage.GetData();
            var cashLink = sbpData.FirstOrDefault((arg) => arg.number == number);

            // The amount is sent as a string with two decimals and a dot; for example, 1234.5
            // becomes "1234.50" even in a culture that uses a comma. The QR text comes from the
            // stored cash link.
            var response = JsonConvert.DeserializeObject<GetQrResponse>(Send(new { amount = sum.ToString("0.00").Replace(",", "."), cashLink = cashLink.response.data.data.qrcId}, "POST", "/qr/cash/activate"));
            if (!string.IsNullOrEmpty(response.errorMessage))
              return null;
            return new QrResponse() { data = response, qr = cashLink.response.qr };
          
        }
        else
        {
          // A dynamic QR is created with the amount as a JSON number, and its payload becomes the
          // QR text.
          var resp = Send(new { amount = sum, currency = "RUB" }, "POST", "qr/dynamics");
          
          if (resp == null)
            return null;
          var response = JsonConvert.DeserializeObject<GetQrResponse>(resp);
          return new QrResponse() { qr = response.data.payload, data = response };
          
        }
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        return null;
      }
    }

    public static StateResponse GetState(StateRequest request)
    {
      // paramsId is sent only in cash-link mode; in the other mode it is null and left out of the
      // JSON.
      var resp = Send(new { qrcId = request.qrcId, paramsId = Settings.Default.use_cash_links ? request.paramsId : null },
        "POST", 
         Settings.Default.use_cash_links ? "/qr/cash/status" : "qr/dynamics/info");
      if (string.IsNullOrEmpty(resp))
        return null;
      var response = JsonConvert.DeserializeObject<GetQrStateResponse>(resp);
      // Copying qState into state lets callers read a single field, whichever name the reply uses.
      if (!string.IsNullOrEmpty(response.qState))
        response.state = response.qState;

      return new StateResponse() { data = response };
    }

    private static string Send(object request, string method, string path)
    {
      using (var client = new WebClient())
      {
        try
        {
          var jsonRequest =
            JsonConvert.SerializeObject(request, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
          // Joins the parts with exactly one slash, so both "qr/dynamics" and "/qr/cash" work.
          var url = Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
          client.Headers.Add("Content-Type", "application/json");
          client.Headers.Add("X-IBM-Client-id", Settings.Default.client_id);
          // Reading Token here may fetch a new token first; if that fetch fails, the header
          // carries no token.
          client.Headers.Add("Authorization", "Bearer " + Token);
          client.Headers.Add("Merchant-Authorization", "MERCHANT_AUTHORIZATION_PLACEHOLDER");
          client.Headers.Add("Source-System-Id", "iiko");
          client.Encoding = Encoding.UTF8;
          PluginContext.Log.Info(url);
          PluginContext.Log.Info(jsonRequest);
          string result = client.UploadString(url, method, jsonRequest);
          PluginContext.Log.Info(result);
          return result;
        }
        catch (WebException webException)
        {
          // An HTTP error with a body logs that body as info. Every failure returns null, and
          // callers treat null as failure.
          var stream = webException.Response?.GetResponseStream();
          if (stream != null)
          {
            string resp;
            using (var reader = new StreamReader(stream))
              resp = reader.ReadToEnd();
            PluginContext.Log.Info(resp);
            return null;
          }
          PluginContext.Log.Error(webException.ToString());
          return null;
        }
        catch (Exception ex)
        {
          PluginContext.Log.Error(ex.ToString());
          return null;
        }
      }
    }

    public static QrResponse GenerateCashLinks(string qrId)
    {
      string response = null;
      // Tries up to three times with no pause between attempts. An empty qrId posts an empty
      // object; otherwise the id is sent as qrcId. For example, two failures and then a success
      // log the remaining counts 2/3 and 1/3.
      int attempts = 3;
      while (attempts > 0)
      {
        if (string.IsNullOrEmpty(qrId))
        {
          response = Send(new { }, "POST", "/qr/cash");
          if (response != null)
            break;
        }
        else
        {
          response = Send(new { qrcId = qrId }, "POST", "/qr/cash");
          if (response != null)
            break;
        }
        attempts--;
        PluginContext.Log.Info($"Failed on reg cash link. Tries remain {attempts}/3");
      }
      if (response == null)
      {
        PluginContext.Log.Error($"Cash link '{qrId}' not registered");
        return null;
      }

      var getQrResponse = JsonConvert.DeserializeObject<GetQrResponse>(response);
      // The reply's data.payload becomes the QR text; parsing errors here reach the caller.
      return new QrResponse() { qr = getQrResponse.data.payload, data = getQrResponse };
    }
  }
}

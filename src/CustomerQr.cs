/*
 * Drives an HTTP customer screen. Show posts the QR image, a caption and the sum as JSON to the
 * configured service's show endpoint, and Hide posts to its hide endpoint. Neither call throws;
 * failures are only logged.
 */
using Newtonsoft.Json;
using Resto.Front.Api.VtbSbpPlugin.Properties;
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public static class CustomerQr
  {
    public static void Show(string text, decimal sum, byte[] qr)
    {
      try
      {
        // The image is sent inline as a base64 GIF data URI, so the caller must pass GIF bytes, as
        // Helper.Show does.
        var req = JsonConvert.SerializeObject(new { type = Settings.Default.customer_qr_type, data = new { text, sum, hideAdvertise = Settings.Default.hideAdvertise, image = $"data:image/gif;base64,{Convert.ToBase64String(qr)}" } });
        PluginContext.Log.Info(req);
        var client = new WebClient { Encoding = Encoding.UTF8 };
        client.Headers.Add("Content-Type", "application/json");
        client.UploadString(Settings.Default.customer_qr_url + "/api/qr/show", req);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        return;
      }
    }

    public static void Hide()
    {
      try
      {
        // Hide sends only the display type, with an empty data object.
        var req = JsonConvert.SerializeObject(new { type = Settings.Default.customer_qr_type, data = new { } });
        PluginContext.Log.Info(req);
        var client = new WebClient();
        client.Headers.Add("Content-Type", "application/json");
        client.UploadString(Settings.Default.customer_qr_url + "/api/qr/hide", req);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

  }
}

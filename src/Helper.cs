/*
 * Routes showing and hiding a QR to the device chosen by the qr_display_type setting: 1 is a text
 * serial display, 2 an HTTP customer screen, and 3 and 4 two serial QR devices with their own
 * protocols. Any other value does nothing. The first use of a serial device opens its port, so
 * connection errors surface here.
 */
using Resto.Front.Api.VtbSbpPlugin.Properties;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Interop;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public static class Helper
  {
    /// <summary>
    /// Each device branch catches its own errors. For the serial devices the operator also gets a
    /// warning message, while the HTTP screen only logs inside CustomerQr.Hide.
    /// </summary>
    public static void Hide()
    {
      if (Settings.Default.qr_display_type == 1)
      {
        try
        {
          Display.Instance.Clear();
        }
        catch (Exception ex)
        {
          PluginContext.Log.Error(ex.ToString());
          PluginContext.Operations.AddWarningMessage("Galvinex: невозможно подключиться к дисплею", VtbSbpPlugin.PluginName);
        }
      }

      if (Settings.Default.qr_display_type == 2)
      {
        CustomerQr.Hide();
      }

      if (Settings.Default.qr_display_type == 3)
      {
        try
        {
          Mertech.Instance.Clear();
        }
        catch (Exception ex)
        {
          PluginContext.Log.Error(ex.ToString());
          PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", VtbSbpPlugin.PluginName);
        }
      }

      if (Settings.Default.qr_display_type == 4)
      {
        try
        {
          Qr3.Instance.Clear();
          Qr3.Instance.Off();
        }
        catch (Exception ex)
        {
          PluginContext.Log.Error(ex.ToString());
          PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", VtbSbpPlugin.PluginName);
        }
      }
    }

    /// <summary>
    /// Unlike Hide, a failure here is only logged, and no warning reaches the operator.
    /// </summary>
    public static void Show(string qr, decimal sum)
    {
      try
      {
        if (Settings.Default.qr_display_type == 1)
        {
          Display.Instance.SendQr(qr);
        }

        if (Settings.Default.qr_display_type == 2)
        {
          // Renders the QR at error correction level Q with 20 pixels per module and encodes it as
          // GIF, matching the data URI that CustomerQr builds.
          using (var qrGenerator = new QRCoder.QRCodeGenerator())
          using (var qrCodeData = qrGenerator.CreateQrCode(qr, QRCoder.QRCodeGenerator.ECCLevel.Q))
          using (var qrCode = new QRCoder.QRCode(qrCodeData))
          using (var qrBitmap = qrCode.GetGraphic(20))
          using (var ms = new MemoryStream())
          {
            qrBitmap.Save(ms, ImageFormat.Gif);
            var byteImage = ms.ToArray();
            CustomerQr.Show(Settings.Default.before_qr_text, sum, byteImage);
          }
        }

        if (Settings.Default.qr_display_type == 3)
        {
          Mertech.Instance.SendQr(qr);
        }

        if (Settings.Default.qr_display_type == 4)
        {
          Qr3.Instance.SendQr(qr);
        }
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }
  }
}

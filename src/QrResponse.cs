/*
 * Pairs the QR text to display with the API reply it came from.
 */
namespace Resto.Front.Api.VtbSbpPlugin
{
  public class QrResponse
  {
    public string qr { get; set; }
    public GetQrResponse data { get; set; }
  }
}

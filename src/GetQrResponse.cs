/*
 * Shapes of the JSON replies from the QR creation, cash-link activation and refund calls; the
 * property names match the JSON keys.
 */
namespace Resto.Front.Api.VtbSbpPlugin
{
  public class GetQrResponse
  {
    public string code { get; set; }
    public string message { get; set; }
    public string requestId { get; set; }
    public QrData data { get; set; }
    public string state { get; set; }
    public string qState { get; set; }
    public string errorMessage { get; set; }
  }

  public class QrData
  {
    public string qrcId { get; set; }
    /// <summary>
    /// payload is the QR text shown to the customer; qrcId identifies the QR in later calls.
    /// </summary>
    public string payload { get; set; }
    public string status { get; set; }
    public string transactionCode { get; set; }
    public string paramsId { get; set; }
  }
}

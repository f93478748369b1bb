/*
 * JSON reply of the QR status call; SBP.GetState copies a non-empty qState into state, and refunds
 * use transactionId.
 */
namespace Resto.Front.Api.VtbSbpPlugin
{
  public class GetQrStateResponse
  {
    public string code { get; set; }
    public string message { get; set; }
    public string requestId { get; set; }
    public string state { get; set; }
    public string qState { get; set; }
    public string errorMessage { get; set; }
    public string transactionId { get; set; }
  }
}

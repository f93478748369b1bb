/*
 * The payment record kept for each order, and the request and reply shapes used by the payment
 * calls.
 */
using System;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public class CancelRequest
  {
    public string transactionId { get; set; }
    public decimal amount { get; set; }
  }

  /// <summary>
  /// ListStorage finds this record by orderId. SBP.CancelAndReturn updates status and then saves
  /// the record.
  /// </summary>
  public class SbpData : IStorageItem
  {
    public Guid orderId { get; set; }
    public OrderStatusEnum status { get; set; }
    public bool? processed { get; set; } = null;
    public decimal sum { get; set; }
    public bool fastfood { get; set; }
    public bool delivery { get; set; }
    public QrResponse response { get; set; }
    public GetQrStateResponse state { get; set; }
    public DateTime started { get; set; } = DateTime.Now;
    public bool prepayment { get; set; } = false;
    public bool printed { get; set; } = false;
    /// <summary>
    /// payInProcess is not saved, so it reads false after a reload.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool payInProcess { get; set; } = false;
  }

  /// <summary>
  /// A registered cash-link QR, which GetQr looks up by its number.
  /// </summary>
  public class CashLink
  {
    public QrResponse response { get; set; }
    public string number { get; set; }
  }

  public class QrRequest
  {
    public Guid orderId { get; set; }
    public decimal sum { get; set; }
  }

  public class StateRequest
  {
    public string qrcId { get; set; }
    public string paramsId { get; set; }
  }

  public class StateResponse
  {
    public GetQrStateResponse data { get; set; }
  }
}

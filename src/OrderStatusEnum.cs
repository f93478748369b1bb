namespace Resto.Front.Api.VtbSbpPlugin
{
  /// <summary>
  /// State of a QR record. NEW comes first, so a new record is NEW until it is paid or cancelled.
  /// </summary>
  public enum OrderStatusEnum
  {
    NEW,
    PAID,
    CANCELED
  }
}

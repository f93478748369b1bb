using System;

namespace Resto.Front.Api.VtbSbpPlugin
{
  /// <summary>
  /// A record that ListStorage keys by order.
  /// </summary>
  public interface IStorageItem
  {
    Guid orderId { get; set; }
  }
}

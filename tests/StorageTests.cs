/*
 * Checks that ListStorage returns the newest record for an order, saves records so a fresh
 * instance on the same file reads them back, and removes every record of an order.
 */
using Resto.Front.Api.VtbSbpPlugin;
using System;
using System.IO;
using Xunit;

namespace VtbSbpPlugin.Tests
{
  public class StorageTests
  {
    [Fact]
    public void ListStorage_ReturnsLastRecordOfOrder_RemovesAll_AndReadsBackWhatWasSaved()
    {
      new Front.Front(Path.Combine(Path.GetTempPath(), "vtbsbp-storage-" + Guid.NewGuid()));
      var order = Guid.NewGuid();
      var storage = new ListStorage<SbpData>("data.json");
      storage.AddData(new SbpData { orderId = order, sum = 1 });
      storage.AddData(new SbpData { orderId = Guid.NewGuid(), sum = 2 });
      storage.AddData(new SbpData { orderId = order, sum = 3 });

      // Sums 1 and 3 share this order, so 3 shows the later record wins.
      Assert.Equal(3, storage.GetData(order).sum);
      Assert.Equal(OrderStatusEnum.NEW, storage.GetData(order).status);
      Assert.Equal(3, new ListStorage<SbpData>("data.json").GetData(order).sum);

      storage.RemoveData(order);
      Assert.Null(storage.GetData(order));
      // Two records had this order, so null here means all of them were removed.
      Assert.Null(new ListStorage<SbpData>("data.json").GetData(order));
    }
  }
}

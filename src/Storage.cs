/*
 * Keeps one object per file as JSON in the plugin's data directory. The object is loaded in the
 * constructor and rewritten whole by each Save. GetData hands out the live object, so callers
 * change it and then call Save. ListStorage builds a list of order-keyed items on top of it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public class Storage<T> where T: class, new()
  {
    string filename;
    T data;
    object lock_obj = new object();
    public Storage(string filename)
    {
      this.filename = filename;
      var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
      if (!File.Exists(path))
      {
        data = new T();
      }
      else
      {
        data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        // A file that yields null starts empty. The Save that follows creates or rewrites the file
        // at once.
        if (data == null)
          data = new T();
      }

      Save();
    }

    public void Save()
    {
      // The lock only serializes file writes; changes to the data themselves are not locked.
      lock (lock_obj)
      {
        File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
      }
    }

    public void RemoveAllData()
    {
      data = new T();
      Save();
    }

    public T GetData()
    {
      return data;
    }
  }

  public class ListStorage<T> where T: IStorageItem
  {
    Storage<List<T>> storage;
    public ListStorage(string filename)
    {
      storage = new Storage<List<T>>(filename);
    }

    public void AddData(T item)
    {
      var items = storage.GetData();
      items.Add(item);
      storage.Save();
    }

    public void RemoveData(Guid OrderId)
    {
      var items = storage.GetData();
      // AddData allows duplicates: RemoveData drops every item with the id, while GetData returns
      // the last one added.
      items.RemoveAll((a) => a.orderId == OrderId);
      storage.Save();
    }

    internal T GetData(Guid OrderId)
    {
      var items = storage.GetData();
      var item = items.LastOrDefault((a) => a.orderId == OrderId);
      return item;
    }

    internal List<T> GetAllData()
    {
      var items = storage.GetData();
      return items;
    }

    internal void Save()
    {
      storage.Save();
    }

    internal void RemoveAllData()
    {
      storage.RemoveAllData();
    }
  }
}

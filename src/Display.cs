/*
 * Talks to a serial QR display at 2400 baud using newline-ended text commands. The port is opened
 * once, on the first use of Instance.
 */
using Resto.Front.Api.VtbSbpPlugin.Properties;
using System.IO.Ports;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public class Display
  {
    SerialPort sp;

    private Display(string com)
    {
      sp = new SerialPort(com);
      sp.BaudRate = 2400;
      sp.Open();

      // Reads and logs device lines in an endless loop; an exception from ReadLine ends this task,
      // and nothing is read after that.
      System.Threading.Tasks.Task.Run(() =>
      {
        while (true)
        {
          PluginContext.Log.Info("Com read: " + sp.ReadLine());
        }
      });
    }

    static Display _instance;
    public static Display Instance => _instance ?? (_instance = new Display(Settings.Default.qr_display_com));

    void Send(string command)
    {
      // Before writing, waits in 100 ms steps until no unread input remains.
      while (sp.BytesToRead > 0)
        System.Threading.Thread.Sleep(100);

      PluginContext.Log.Info("Com write: " + command);
      sp.Write(command + "\n");
    }

    public void SendQr(string qr)
    {
      Send("qr=" + qr);
    }

    public void Clear()
    {
      Send("img=\n");
    }
  }
}

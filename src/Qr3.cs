/*
 * Controls a serial QR display at 9600 baud with bracketed text commands ending in CRLF: [QR] plus
 * the payload shows a code, [CQ] clears, [OFF] switches off and [V] asks for the version. The port
 * is opened on the first use of Instance, and a background task logs each line the device sends.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public class Qr3
  {
    SerialPort sp;

    private Qr3(string com)
    {
      sp = new SerialPort(com);
      sp.BaudRate = 9600;
      sp.DataBits = 8;
      sp.ReadBufferSize = 4096;
      sp.WriteBufferSize = 4096;
      sp.Open();


      // Loops forever on ReadLine; if ReadLine throws, the task ends and later replies are not
      // logged.
      Task.Run(() =>
      {
        while (true)
        {
          PluginContext.Log.Info("Com read: " + sp.ReadLine());
        }
      });
    }

    static Qr3 _instance;
    public static Qr3 Instance => _instance ?? (_instance = new Qr3(Properties.Settings.Default.qr_display_com));

    void Send(byte[] command)
    {
      // Every command is logged as text before it is written, including QR payloads.
      PluginContext.Log.Info(Encoding.UTF8.GetString(command));
      sp.Write(command, 0, command.Length);
      sp.BaseStream.Flush();
    }

    public void SendQr(string qr)
    {
      try
      {
        Send(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    public void Version()
    {
      try
      {
        Send(Encoding.UTF8.GetBytes("[V]\r\n"));
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    public void Clear()
    {
      try
      {
        Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    public void Off()
    {
      try
      {
        Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }
  }
}

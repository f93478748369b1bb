/*
 * Sends binary framed commands to a serial QR display at 115200 baud. The port is opened once, on
 * the first use of Instance. Each write is flushed at once, and errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public class Mertech
  {
    SerialPort sp;

    private Mertech(string com)
    {
      sp = new SerialPort(com);
      sp.BaudRate = 115200;
      sp.DataBits = 8;
      sp.ReadBufferSize = 4096;
      sp.WriteBufferSize = 4096;
      sp.ReadTimeout = 200;
      sp.Open();
    }

    static Mertech _instance;
    public static Mertech Instance => _instance ?? (_instance = new Mertech(Properties.Settings.Default.qr_display_com));

    void Send(byte[] command)
    {
      sp.Write(command, 0, command.Length);
      sp.BaseStream.Flush();
    }

    public void SendQr(string qr)
    {
      try
      {
        // The length field counts UTF-8 bytes, not characters.
        var bytes = Encoding.UTF8.GetBytes(qr);
        // The frame is 0x02, 0xF2, 0x02, then two length bytes with the high byte first, the
        // payload, and 0x02, 0xF2, 0x03. For example, a 300-byte payload gives the length bytes
        // 0x01, 0x2C and a 308-byte frame.
        const byte delim = 0x02;
        const byte qrMode = 0xF2;
        const byte sizeDelim = 0x02;
        List<byte> data = new List<byte>()
        {
          delim,
          qrMode,
          sizeDelim,
          (byte)(bytes.Length >> 8),
          (byte)bytes.Length,
        };
        data.AddRange(bytes);
        data.Add(delim);
        data.Add(qrMode);
        data.Add(0x03);
        Send(data.ToArray());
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
        byte[] bytes = { 2, 240, 3, 67, 76, 83, 3 };
        Send(bytes);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }
  }
}

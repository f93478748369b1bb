// Stand-in for the web customer display: shows (prints) the QR it is sent and writes its image to qr.gif.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CustomerDisplay
{
  public class Display
  {
    readonly HttpListener listener = new HttpListener();
    readonly string folder;

    /// <summary>What the display shows now: "text sum", or null once hidden.</summary>
    public string Shown { get; private set; }

    public Display(string prefix, string folder)
    {
      this.folder = folder;
      listener.Prefixes.Add(prefix.TrimEnd('/') + "/");
    }

    public void Start()
    {
      listener.Start();
      listener.BeginGetContext(OnRequest, null);
    }

    public void Stop() => listener.Close();

    void OnRequest(IAsyncResult ar)
    {
      HttpListenerContext ctx;
      try { ctx = listener.EndGetContext(ar); }
      catch (Exception) { return; }
      listener.BeginGetContext(OnRequest, null);

      var json = JObject.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
      switch (ctx.Request.Url.AbsolutePath)
      {
        case "/api/qr/show":
          var data = json["data"];
          var image = (string)data["image"];
          File.WriteAllBytes(Path.Combine(folder, "qr.gif"), Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1)));
          Shown = data["text"] + " " + data["sum"];
          Console.WriteLine($"show ({json["type"]}): {Shown}, image in qr.gif, hideAdvertise={data["hideAdvertise"]}");
          break;
        case "/api/qr/hide":
          Shown = null;
          Console.WriteLine($"hide ({json["type"]})");
          break;
        default:
          ctx.Response.StatusCode = 404;
          break;
      }
      ctx.Response.Close();
    }

    static void Main(string[] args)
    {
      var display = new Display(args.Length > 0 ? args[0] : "http://127.0.0.1:5002/", Environment.CurrentDirectory);
      display.Start();
      Console.WriteLine("Customer display stand-in; Enter stops it");
      if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }
  }
}

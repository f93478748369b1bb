using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace VtbSbpPlugin.Tests
{
  /// <summary>
  /// The serial QR displays, each as a user runs it: the serial display stand-in's pseudo-terminal,
  /// and the front started on it as a program of its own, with the modem-line library preloaded.
  /// The bank serves under a long path, so the QR's payload is longer than 255 bytes.
  /// </summary>
  [Collection("plugin")]
  public class SerialDisplayTests
  {
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    [Fact]
    public void SerialDisplays_AreClearedAtStart_AndGetTheBillsQrInTheirOwnFrames()
    {
      var prefix = $"http://127.0.0.1:{PluginFixture.FreePort()}/{new string('q', 260)}/";
      var bank = new VtbQrApi.Bank(prefix, 3600);
      bank.Start();
      try
      {
        var display1 = Received(1, @"img=\n\n.*qr=(?<qr>[^\n]+)\n");
        Assert.StartsWith(prefix + "pay/", display1.Groups["qr"].Value);

        var mertech = Received(3, @"\x02\xF0\x03CLS\x03.*\x02\xF2\x02(?<hi>.)(?<lo>.)(?<qr>http.+?)\x02\xF2\x03");
        Assert.StartsWith(prefix + "pay/", mertech.Groups["qr"].Value);
        Assert.Equal(mertech.Groups["qr"].Length, mertech.Groups["hi"].Value[0] * 256 + mertech.Groups["lo"].Value[0]);

        var qr3 = Received(4, @"\[CQ\]\r\n\[OFF\]\r\n.*\[QR\](?<qr>[^\r]+)\r\n");
        Assert.StartsWith(prefix + "pay/", qr3.Groups["qr"].Value);
      }
      finally
      {
        bank.Stop();
      }

      Match Received(int displayType, string pattern)
      {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vtbsbp-serial-" + Guid.NewGuid())).FullName;
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Append(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Front.exe")))
          File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var port = Path.Combine(folder, "qrdisplay");
        var config = XDocument.Load(Path.Combine(Root, "src/app.config"));
        void Set(string name, object value) => config.Descendants("setting").Single(s => (string)s.Attribute("name") == name).Element("value").Value = value.ToString();
        Set("server", prefix);
        Set("oauth_server", prefix + "oauth/token");
        Set("qr_display_type", displayType);
        Set("qr_display_com", port);
        config.Save(Path.Combine(folder, "Front.exe.config"));

        var received = new List<byte>();
        var display = Start("bash", $"{Path.Combine(Root, "stubs/SerialDisplay/serial-display.sh")} {port}", null, line =>
        {
          if (Regex.IsMatch(line, @"^( [0-9a-f]{2})+\s*$"))
            lock (received) received.AddRange(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)));
        });
        Process front = null;
        try
        {
          PluginFixture.WaitFor(() => File.Exists(port));
          front = Start("mono", $"{Path.Combine(folder, "Front.exe")} {Path.Combine(folder, "data")}", Path.Combine(Root, "stubs/SerialDisplay/modemlines.so"), null);
          front.StandardInput.WriteLine("session\norder 10\nbill 1");
          Match match = null;
          PluginFixture.WaitFor(() =>
          {
            lock (received) match = Regex.Match(Encoding.GetEncoding(28591).GetString(received.ToArray()), pattern, RegexOptions.Singleline);
            return match.Success;
          }, 30);
          return match;
        }
        finally
        {
          foreach (var process in new[] { front, display }.Where(p => p != null && !p.HasExited)) process.Kill();
        }
      }
    }

    static Process Start(string program, string arguments, string preload, Action<string> onError)
    {
      var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
      if (preload != null) info.EnvironmentVariables["LD_PRELOAD"] = preload;
      var process = new Process { StartInfo = info };
      process.ErrorDataReceived += (s, e) => { if (e.Data != null) onError?.Invoke(e.Data); };
      process.OutputDataReceived += (s, e) => { };
      process.Start();
      process.BeginErrorReadLine();
      process.BeginOutputReadLine();
      return process;
    }
  }
}

/*
 * Runs the front as a program of its own under mono, one process per test, each in a fresh
 * temporary folder. The folder holds copies of the built assemblies and a Front.exe.config written
 * from src/app.config with that test's settings. Commands go in on standard input, and output
 * lines are gathered for WaitForLine. Any server or oauth_server a test leaves out comes from the
 * fixture's settings, so the "plugin" collection must have built the fixture first; that is why
 * the constructor takes it and ignores it. The serial display test also runs its own bank and a
 * bash script holding a pseudo-terminal, and decodes the hex dump that script prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using static VtbSbpPlugin.Tests.PluginFixture;

namespace VtbSbpPlugin.Tests
{
  /// <summary>
  /// Modes the plugin takes at its start, each run as a user runs it: the front started as a
  /// program of its own, on a copy of the plugin's app.config with the mode's settings.
  /// </summary>
  [Collection("plugin")]
  public class ProgramTests
  {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// src/app.config and the stubs/SerialDisplay files must exist four folders above the test
    /// assembly's folder.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
    // The fixture's bank serves the runs that do not bring their own.
    public ProgramTests(PluginFixture fixture) { }

    [Fact]
    public void SingleCashLinkMode_RegistersTheConfiguredLink_AndBillsActivateIt()
    {
      // The bank keys a cash link by the id sent to qr/cash. Paying at pay/LINK… therefore
      // succeeds only if the plugin registered the link under that id, without the ?from=settings
      // query that the setting adds.
      var link = Settings.server + "pay/LINK" + Guid.NewGuid().ToString("N");
      using (var front = new FrontProgram(new Dictionary<string, object> { ["use_cash_links"] = true, ["use_single_cashlink"] = true, ["single_cashlink_value"] = link + "?from=settings" }))
      {
        front.Send("session\nmenu 1\norder 10\npayment 1 sbp 10\nbill 1");
        // WaitForLine waits up to 30 seconds for an output line that equals this text exactly,
        // leading spaces included.
        front.WaitForLine("  <center>Ссылка для оплаты: 1</center>");
        Assert.Contains("[Результат операции] OK", front.Lines);
        Assert.Equal("Paid 10.00", PayerPays(link));
        front.WaitForLine("order 1 closed");
      }
    }

    /// <summary>The bank serves under a long path, so the QR's payload is longer than 255 bytes.</summary>
    [Fact]
    public void SerialDisplays_AreClearedAtStart_AndGetTheBillsQrInTheirOwnFrames()
    {
      var prefix = $"http://127.0.0.1:{FreePort()}/{new string('q', 260)}/";
      var bank = new VtbQrApi.Bank(prefix, 3600);
      bank.Start();
      try
      {
        var display1 = Received(1, @"img=\n\n.*qr=(?<qr>[^\n]+)\n");
        Assert.StartsWith(prefix + "pay/", display1.Groups["qr"].Value);

        var mertech = Received(3, @"\x02\xF0\x03CLS\x03.*\x02\xF2\x02(?<hi>.)(?<lo>.)(?<qr>http.+?)\x02\xF2\x03");
        Assert.StartsWith(prefix + "pay/", mertech.Groups["qr"].Value);
        // Two bytes before the QR give its length, high byte first. For example, 322 characters
        // give a high byte of 1 and a low byte of 66, since 1 × 256 + 66 = 322.
        Assert.Equal(mertech.Groups["qr"].Length, mertech.Groups["hi"].Value[0] * 256 + mertech.Groups["lo"].Value[0]);

        var qr3 = Received(4, @"\[CQ\]\r\n\[OFF\]\r\n.*\[QR\](?<qr>[^\r]+)\r\n");
        Assert.StartsWith(prefix + "pay/", qr3.Groups["qr"].Value);
      }
      finally
      {
        bank.Stop();
      }

      // The serial display stand-in's pseudo-terminal; what reaches its end is dumped in hex.
      Match Received(int displayType, string pattern)
      {
        // The script creates its pseudo-terminal at this path, so the front is started only after
        // the file exists; until then there is no port to open.
        var port = Path.Combine(Path.GetTempPath(), "vtbsbp-qrdisplay-" + Guid.NewGuid());
        var received = new List<byte>();
        using (var display = new Runner("bash", $"{Path.Combine(Root, "stubs/SerialDisplay/serial-display.sh")} {port}", null, line =>
        {
          // Runner hands the script's standard error to this handler on another thread. Only lines
          // made wholly of two-digit hex bytes are kept, and the lock guards the list against the
          // polling loop.
          if (Regex.IsMatch(line, @"^( [0-9a-f]{2})+\s*$"))
            lock (received) received.AddRange(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)));
        }))
        {
          WaitFor(() => File.Exists(port));
          var settings = new Dictionary<string, object> { ["server"] = prefix, ["oauth_server"] = prefix + "oauth/token", ["qr_display_type"] = displayType, ["qr_display_com"] = port };
          // The library is preloaded into the front through LD_PRELOAD.
          using (var front = new FrontProgram(settings, Path.Combine(Root, "stubs/SerialDisplay/modemlines.so")))
          {
            front.Send("session\norder 10\nbill 1");
            Match match = null;
            WaitFor(() =>
            {
              // Code page 28591 is ISO-8859-1, which maps each byte to the character with the same
              // code, so byte values survive into the string. Singleline lets "." also match
              // newline bytes.
              lock (received) match = Regex.Match(Encoding.GetEncoding(28591).GetString(received.ToArray()), pattern, RegexOptions.Singleline);
              return match.Success;
            }, 30);
            // Leaving both using blocks kills the front and the script if they still run, so each
            // display type gets fresh processes and a fresh port.
            return match;
          }
        }
      }
    }

    /// <summary>The front as a program in a folder of its own, reading commands and printing lines.</summary>
    class FrontProgram : Runner
    {
      /// <summary>
      /// Filled from the process's output thread and read by WaitForLine, so both places take the
      /// list's lock. C# runs this initialiser before the base constructor starts the process, so
      /// early output already has a list.
      /// </summary>
      public readonly List<string> Lines = new List<string>();

      public FrontProgram(Dictionary<string, object> settings, string preload = null) : this(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vtbsbp-front-" + Guid.NewGuid())).FullName, settings, preload) { }

      /// <summary>
      /// Copy runs as part of the base call's arguments, so the folder and config exist before mono
      /// starts. Errors are not collected.
      /// </summary>
      FrontProgram(string folder, Dictionary<string, object> settings, string preload) : base("mono", $"{Copy(folder, settings)} {Path.Combine(folder, "data")}", preload, null) { }

      static string Copy(string folder, Dictionary<string, object> settings)
      {
        // File.Copy does not overwrite, which is why each run needs a new folder.
        foreach (var file in Directory.GetFiles(Bin, "*.dll").Append(Path.Combine(Bin, "Front.exe")))
          File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var config = XDocument.Load(Path.Combine(Root, "src/app.config"));
        // Defaults come first, then the caller's settings. Each name must match exactly one
        // setting in app.config, or Single throws. Values are written with ToString, so true
        // becomes "True" and 2 becomes "2".
        foreach (var setting in new Dictionary<string, object> { ["server"] = Settings.server, ["oauth_server"] = Settings.oauth_server }.Where(s => !settings.ContainsKey(s.Key)).Concat(settings))
          config.Descendants("setting").Single(s => (string)s.Attribute("name") == setting.Key).Element("value").Value = setting.Value.ToString();
        // Named after the executable, so the configuration system loads it as Front.exe's own
        // config.
        config.Save(Path.Combine(folder, "Front.exe.config"));
        return Path.Combine(folder, "Front.exe");
      }

      protected override void OnOutput(string line) { lock (Lines) Lines.Add(line); }

      /// <summary>
      /// One call can send several commands, separated by newlines.
      /// </summary>
      public void Send(string commands) => Process.StandardInput.WriteLine(commands);

      public void WaitForLine(string line) => WaitFor(() => { lock (Lines) return Lines.Contains(line); }, 30);
    }

    class Runner : IDisposable
    {
      protected readonly Process Process;

      public Runner(string program, string arguments, string preload, Action<string> onError)
      {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Without a preload, the environment is passed on unchanged.
        if (preload != null) info.EnvironmentVariables["LD_PRELOAD"] = preload;
        Process = new Process { StartInfo = info };
        Process.ErrorDataReceived += (s, e) => { if (e.Data != null) onError?.Invoke(e.Data); };
        Process.OutputDataReceived += (s, e) => { if (e.Data != null) OnOutput(e.Data); };
        Process.Start();
        // The asynchronous reads can begin only after Start. The handlers skip the null Data that
        // marks the end of a stream.
        Process.BeginErrorReadLine();
        Process.BeginOutputReadLine();
      }

      protected virtual void OnOutput(string line) { }

      public void Dispose()
      {
        if (!Process.HasExited) Process.Kill();
      }
    }
  }
}

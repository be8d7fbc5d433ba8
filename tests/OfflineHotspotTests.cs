/*
 * Runs OfflineHotspot.exe under mono for each case, writes a config line to its standard input and
 * sets environment variables that steer the stubbed Wi-Fi Direct classes. It then checks the JSON
 * lines on standard output, the device lines on standard error and the exit code, with every read
 * bounded by Line's timeout and End called last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Each test starts the built exe under mono as a separate process, as its caller does.
public class OfflineHotspotTests {
  private const string Valid = "{\"wifiName\":\"Café 1\",\"wifiPassword\":\"password1\"}";
  private const string Ready = "{\"state\":\"started\",\"code\":\"ready\"}";

  private static Process Start(
    string input, string arguments = "", string radio = null, string events = null) {
    // UTF8Encoding(false) writes no byte-order mark, so the first line begins directly with the
    // JSON and its é arrives as UTF-8.
    ProcessStartInfo info = new ProcessStartInfo("mono", "OfflineHotspot.exe " + arguments) {
      WorkingDirectory = AppContext.BaseDirectory, StandardInputEncoding = new UTF8Encoding(false),
      RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    if (radio != null) info.Environment["WIFIDIRECT_RADIO"] = radio;
    if (events != null) info.Environment["WIFIDIRECT_EVENTS"] = events;
    Process process = Process.Start(info);
    // With null input nothing is written and standard input stays open, so the test itself decides
    // when to write or close it.
    if (input != null) process.StandardInput.WriteLine(input);
    return process;
  }

  // One line, or null at the end; a line that never comes fails the test instead of hanging it.
  private static string Line(StreamReader reader, int seconds = 10) {
    Task<string> read = reader.ReadLineAsync();
    Assert.True(read.Wait(seconds * 1000), "no line within " + seconds + " s");
    return read.Result;
  }

  // Checks that no further line is written, then gives the exit code. After Main returns, Mono
  // sometimes waits for an idle thread-pool worker's timeout, up to a minute, before it exits.
  private static int End(Process process) {
    // Null means standard output closed; 90 s outlasts Mono's possible one-minute wait, so a slow
    // exit is not taken for a hang.
    Assert.Null(Line(process.StandardOutput, 90));
    process.WaitForExit();
    return process.ExitCode;
  }

  // The stand-in's device lines: the first ones while the input is open, the rest after it ends.
  private static List<string> Devices(Process process, int beforeEnd) {
    Assert.Equal(Ready, Line(process.StandardOutput));
    List<string> lines = new List<string>();
    // Reading these lines first ensures the played events are handled before standard input
    // closes, which the program answers by ending with code 0.
    for (int i = 0; i < beforeEnd; i++) lines.Add(Line(process.StandardError));
    process.StandardInput.Close();
    Assert.Equal(0, End(process));
    for (string line = Line(process.StandardError); line != null; line = Line(process.StandardError)) {
      lines.Add(line);
    }
    return lines;
  }

  [Fact]
  public void SelfTestWritesOneLine() {
    Process process = Start(null, "--self-test");
    Assert.Equal("{\"state\":\"stopped\",\"code\":\"self_test_ok\"}", Line(process.StandardOutput));
    Assert.Equal(0, End(process));
  }

  [Fact]
  public void StartsAndEndsOnTheNextLine() {
    Process process = Start(Valid);
    Assert.Equal(Ready, Line(process.StandardOutput));
    process.StandardInput.WriteLine("end");
    Assert.Equal(0, End(process));
  }

  [Fact]
  public void RejectsBadInput() {
    // Rejected in turn: a 7-character password, no name, a null password, a name of 17 é
    // characters (34 bytes in UTF-8) and a tab inside the password.
    string[] invalid = {
      "{\"wifiName\":\"Café 1\",\"wifiPassword\":\"passwor\"}",
      "{\"wifiPassword\":\"password1\"}",
      "{\"wifiName\":\"a\",\"wifiPassword\":null}",
      "{\"wifiName\":\"" + new string('é', 17) + "\",\"wifiPassword\":\"password1\"}",
      "{\"wifiName\":\"Café 1\",\"wifiPassword\":\"pass\\tword1\"}" };
    foreach (string input in invalid) {
      Process process = Start(input);
      Assert.Equal("{\"state\":\"error\",\"code\":\"invalid_config\"}", Line(process.StandardOutput));
      Assert.Equal(2, End(process));
    }
    // Empty input and a 2049-character line exit with code 2 but, as End checks, write nothing to
    // standard output; text that is not JSON gives unsupported and code 1 instead.
    Process empty = Start(null);
    empty.StandardInput.Close();
    Assert.Equal(2, End(empty));
    Assert.Equal(2, End(Start(new string('a', 2049))));
    Process notJson = Start("not json");
    Assert.Equal("{\"state\":\"error\",\"code\":\"unsupported\"}", Line(notJson.StandardOutput));
    Assert.Equal(1, End(notJson));
  }

  [Fact]
  public void ReportsWhyTheRadioCannotStart() {
    // A radio that cannot start yields an error line, yet the exit code stays 0.
    string[,] cases = { { "off", "radio_unavailable" }, { "busy", "resource_in_use" } };
    for (int i = 0; i < cases.GetLength(0); i++) {
      Process process = Start(Valid, radio: cases[i, 0]);
      Assert.Equal("{\"state\":\"error\",\"code\":\"" + cases[i, 1] + "\"}", Line(process.StandardOutput));
      Assert.Equal(0, End(process));
    }
  }

  [Fact]
  public void ReportsThePublisherStopping() {
    // Standard input stays open here, so the played stop alone makes the program report stopped
    // and exit.
    Process process = Start(Valid, events: "stop");
    Assert.Equal(Ready, Line(process.StandardOutput));
    Assert.Equal("{\"state\":\"stopped\",\"code\":\"stopped\"}", Line(process.StandardOutput));
    Assert.Equal(0, End(process));
  }

  [Fact]
  public void ReplacesDropsAndDisposesPeers() {
    // Trace: +a, +b and +a connect three devices; the second a replaces the first, which is
    // closed, and -b drops b; closing standard input then closes the remaining a as the sixth
    // line.
    Process process = Start(Valid, events: "+a +b +a -b");
    Assert.Equal(
      new string[] {
        "connected a", "connected b", "connected a", "closed a", "closed b", "closed a" },
      Devices(process, 5));
  }

  [Fact]
  public void DropsPeersPastThirtyTwo() {
    // The leading space before +p1 is harmless, as the stub drops empty tokens.
    string events = "";
    List<string> opened = new List<string>();
    List<string> closedAtEnd = new List<string>();
    for (int n = 1; n <= 33; n++) {
      events += " +p" + n;
      opened.Add("connected p" + n);
      if (n < 33) closedAtEnd.Add("closed p" + n);
    }
    // p33 is closed right after it connects, giving 34 lines before the end; the 32 closes that
    // follow are compared sorted, so their order does not matter.
    opened.Add("closed p33");
    List<string> lines = Devices(Start(Valid, events: events), 34);
    Assert.Equal(opened, lines.GetRange(0, 34));
    List<string> atEnd = lines.GetRange(34, lines.Count - 34);
    atEnd.Sort();
    closedAtEnd.Sort();
    Assert.Equal(closedAtEnd, atEnd);
  }
}

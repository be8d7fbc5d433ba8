/*
 * Runs a Wi-Fi Direct hotspot that legacy Wi-Fi clients can join, configured from one JSON line on
 * standard input, and reports its state as JSON lines on standard output. Main checks the network
 * name and passphrase, then starts an advertisement that acts as its own group owner and listens
 * for connection requests. Connect opens each requesting device and stores it in Peers by device
 * id, and Disconnected removes and disposes it later. Main waits until Finished is set, either by
 * the publisher stopping or aborting or by a second input line. Its finally block then sets
 * closing, detaches the handlers and disposes every stored peer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Credentials;
using Windows.Devices.WiFiDirect;

internal sealed class OfflineHotspot {
  /// <summary>
  /// Guards Peers, closing and console output, because event handlers can run on other threads
  /// while Main is shutting down.
  /// </summary>
  private static readonly object Gate = new object();
  private static readonly Dictionary<string, WiFiDirectDevice> Peers =
    new Dictionary<string, WiFiDirectDevice>();
  private static readonly ManualResetEvent Finished = new ManualResetEvent(false);
  private static WiFiDirectAdvertisementPublisher publisher;
  private static WiFiDirectConnectionListener listener;
  private static bool closing;

  /// <summary>
  /// State and code are always fixed literals here, so no JSON escaping is done. Holding Gate stops
  /// two lines from interleaving.
  /// </summary>
  private static void Report(string state, string code) {
    lock (Gate) {
      Console.WriteLine("{\"state\":\"" + state + "\",\"code\":\"" + code + "\"}");
      Console.Out.Flush();
    }
  }

  /// <summary>
  /// The request is disposed on every path: right away if shutdown has begun, in the completion's
  /// finally block, or in the outer catch if setup throws.
  /// </summary>
  private static void Connect(
    WiFiDirectConnectionListener sender,
    WiFiDirectConnectionRequestedEventArgs args) {
    WiFiDirectConnectionRequest request = null;
    try {
      request = args.GetConnectionRequest();
      lock (Gate) {
        if (closing) { request.Dispose(); return; }
      }
      IAsyncOperation<WiFiDirectDevice> op =
        WiFiDirectDevice.FromIdAsync(request.DeviceInformation.Id);
      op.Completed = delegate(
        IAsyncOperation<WiFiDirectDevice> result,
        AsyncStatus state) {
          try {
            if (state != AsyncStatus.Completed) return;
            WiFiDirectDevice device = result.GetResults();
            if (device == null) return;
            WiFiDirectDevice old = null;
            lock (Gate) {
              // Closing is checked again because shutdown may start while FromIdAsync is running.
              // Once 32 peers are stored, each further device is disposed instead of kept.
              if (closing || Peers.Count >= 32) { device.Dispose(); return; }
              // A device that connects again under the same id replaces its older object, which is
              // detached and disposed here.
              if (Peers.TryGetValue(device.DeviceId, out old)) {
                old.ConnectionStatusChanged -= Disconnected;
                old.Dispose();
              }
              Peers[device.DeviceId] = device;
              device.ConnectionStatusChanged += Disconnected;
            }
          } catch {
          } finally {
            try { request.Dispose(); } catch {}
            try { result.Close(); } catch {}
          }
        };
    } catch {
      if (request != null) { try { request.Dispose(); } catch {} }
    }
  }

  /// <summary>
  /// Acts only on a real Disconnected status. It removes the entry only if it still points to this
  /// exact object, so a stale replaced object cannot evict the newer one.
  /// </summary>
  private static void Disconnected(WiFiDirectDevice device, object unused) {
    try {
      lock (Gate) {
        if (closing || device.ConnectionStatus != WiFiDirectConnectionStatus.Disconnected) return;
        WiFiDirectDevice current;
        if (Peers.TryGetValue(device.DeviceId, out current) && object.ReferenceEquals(current, device)) {
          Peers.Remove(device.DeviceId);
        }
        device.ConnectionStatusChanged -= Disconnected;
        device.Dispose();
      }
    } catch {}
  }

  private static void StatusChanged(
    WiFiDirectAdvertisementPublisher sender,
    WiFiDirectAdvertisementPublisherStatusChangedEventArgs args) {
    if (args.Status == WiFiDirectAdvertisementPublisherStatus.Started) {
      // Once shutdown has begun, a late Started event is not reported.
      lock (Gate) { if (closing) return; }
      Report("started", "ready");
    } else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Aborted) {
      // Only RadioNotAvailable and ResourceInUse get their own codes; every other error is
      // reported as unsupported.
      Report("error", args.Error == WiFiDirectError.RadioNotAvailable
        ? "radio_unavailable"
        : args.Error == WiFiDirectError.ResourceInUse
          ? "resource_in_use"
          : "unsupported");
      Finished.Set();
    } else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Stopped) {
      Report("stopped", "stopped");
      Finished.Set();
    }
  }

  [MTAThread]
  private static int Main(string[] arguments) {
    Console.InputEncoding = new UTF8Encoding(false);
    Console.OutputEncoding = new UTF8Encoding(false);
    // The self-test prints a single line and exits with 0 without reading input or using the
    // radio.
    if (arguments.Length == 1 && arguments[0] == "--self-test") {
      Report("stopped", "self_test_ok");
      return 0;
    }
    try {
      string line = Console.ReadLine();
      // A missing or oversized line exits with 2 without printing anything. Malformed JSON makes
      // Deserialize throw, which leads to exit code 1.
      if (line == null || line.Length > 2048) return 2;
      Dictionary<string, string> config =
        new System.Web.Script.Serialization.JavaScriptSerializer()
          .Deserialize<Dictionary<string, string>>(line);
      string ssid;
      string password;
      // For example, a name of eleven three-byte characters is 33 UTF-8 bytes and is rejected.
      if (!config.TryGetValue("wifiName", out ssid) ||
          !config.TryGetValue("wifiPassword", out password) ||
          string.IsNullOrWhiteSpace(ssid) ||
          Encoding.UTF8.GetByteCount(ssid) > 32 ||
          ssid.IndexOf('\0') >= 0 || password == null || password.Length < 8 ||
          password.Length > 63) {
        Report("error", "invalid_config");
        return 2;
      }
      // Only printable ASCII characters, codes 32 to 126, are allowed in the passphrase.
      foreach (char c in password) {
        if (c < 32 || c > 126) { Report("error", "invalid_config"); return 2; }
      }
      publisher = new WiFiDirectAdvertisementPublisher();
      publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
      publisher.Advertisement.LegacySettings.IsEnabled = true;
      publisher.Advertisement.LegacySettings.Ssid = ssid;
      PasswordCredential credential = new PasswordCredential();
      credential.Password = password;
      publisher.Advertisement.LegacySettings.Passphrase = credential;
      // Both handlers are attached before Start so that early status events and requests are not
      // missed.
      publisher.StatusChanged += StatusChanged;
      listener = new WiFiDirectConnectionListener();
      listener.ConnectionRequested += Connect;
      publisher.Start();
      // Any second line, or the end of input, ends the run.
      Task.Run(delegate() { Console.ReadLine(); Finished.Set(); });
      Finished.WaitOne();
      return 0;
    } catch {
      Report("error", "unsupported");
      return 1;
    } finally {
      lock (Gate) {
        // Setting closing first makes handlers that race with shutdown dispose what they hold
        // instead of adding to Peers.
        closing = true;
        if (listener != null) listener.ConnectionRequested -= Connect;
        if (publisher != null) {
          publisher.StatusChanged -= StatusChanged;
          try {
            publisher.Stop();
          } catch {}
        }
        foreach (WiFiDirectDevice peer in Peers.Values) {
          peer.ConnectionStatusChanged -= Disconnected;
          peer.Dispose();
        }
        Peers.Clear();
      }
    }
  }

}

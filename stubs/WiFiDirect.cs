// Stand-in for Windows' Wi-Fi Direct API, which these machines lack: only what
// src/OfflineHotspot.cs calls. The README says how WIFIDIRECT_RADIO and WIFIDIRECT_EVENTS drive it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Credentials;

namespace Windows.Foundation {
  public enum AsyncStatus { Completed = 1 }

  public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

  public interface IAsyncOperation<TResult> {
    TypedEventHandler<IAsyncOperation<TResult>, AsyncStatus> Completed { set; }
    TResult GetResults();
    void Close();
  }

  internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult> {
    private readonly TResult result;

    internal CompletedOperation(TResult result) { this.result = result; }

    // A finished operation calls its handler as soon as it is set.
    public TypedEventHandler<IAsyncOperation<TResult>, AsyncStatus> Completed {
      set { value(this, AsyncStatus.Completed); }
    }

    public TResult GetResults() { return result; }

    public void Close() {}
  }
}

namespace Windows.Security.Credentials {
  public sealed class PasswordCredential {
    public string Password { get; set; }
  }
}

namespace Windows.Devices.Enumeration {
  public sealed class DeviceInformation {
    internal DeviceInformation(string id) { Id = id; }

    public string Id { get; }
  }
}

namespace Windows.Devices.WiFiDirect {
  public enum WiFiDirectAdvertisementPublisherStatus { Started, Stopped, Aborted }

  // 0, which no member names, is what a report without an error carries.
  public enum WiFiDirectError { RadioNotAvailable = 1, ResourceInUse = 2 }

  public enum WiFiDirectConnectionStatus { Disconnected, Connected }

  public sealed class WiFiDirectLegacySettings {
    public bool IsEnabled { get; set; }
    public string Ssid { get; set; }
    public PasswordCredential Passphrase { get; set; }
  }

  public sealed class WiFiDirectAdvertisement {
    public bool IsAutonomousGroupOwnerEnabled { get; set; }
    public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
  }

  public sealed class WiFiDirectAdvertisementPublisherStatusChangedEventArgs {
    public WiFiDirectAdvertisementPublisherStatus Status { get; internal set; }
    public WiFiDirectError Error { get; internal set; }
  }

  public sealed class WiFiDirectAdvertisementPublisher {
    public WiFiDirectAdvertisement Advertisement { get; } = new WiFiDirectAdvertisement();

    public event TypedEventHandler<
      WiFiDirectAdvertisementPublisher,
      WiFiDirectAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

    /// <summary>
    /// Unlike the Windows publisher, this Start touches no radio and ignores Advertisement:
    /// WIFIDIRECT_RADIO "off" or "busy" aborts with that error, and any other value reports Started
    /// and then plays the space-separated WIFIDIRECT_EVENTS tokens in order on that one thread.
    /// </summary>
    public void Start() {
      string radio = Environment.GetEnvironmentVariable("WIFIDIRECT_RADIO");
      string events = Environment.GetEnvironmentVariable("WIFIDIRECT_EVENTS") ?? "";
      // The real publisher reports from a thread of its own, and so do the played events.
      Task.Run(delegate() {
        if (radio == "off") {
          Report(WiFiDirectAdvertisementPublisherStatus.Aborted, WiFiDirectError.RadioNotAvailable);
        } else if (radio == "busy") {
          Report(WiFiDirectAdvertisementPublisherStatus.Aborted, WiFiDirectError.ResourceInUse);
        } else {
          Report(WiFiDirectAdvertisementPublisherStatus.Started, 0);
          foreach (string token in events.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
            if (token == "stop") Report(WiFiDirectAdvertisementPublisherStatus.Stopped, 0);
            else if (token[0] == '+') WiFiDirectConnectionListener.Request(token.Substring(1));
            else if (token[0] == '-') WiFiDirectDevice.Disconnect(token.Substring(1));
          }
        }
      });
    }

    public void Stop() { Report(WiFiDirectAdvertisementPublisherStatus.Stopped, 0); }

    private void Report(WiFiDirectAdvertisementPublisherStatus status, WiFiDirectError error) {
      StatusChanged?.Invoke(this, new WiFiDirectAdvertisementPublisherStatusChangedEventArgs {
        Status = status, Error = error });
    }
  }

  public sealed class WiFiDirectConnectionRequest {
    internal WiFiDirectConnectionRequest(string id) { DeviceInformation = new DeviceInformation(id); }

    public DeviceInformation DeviceInformation { get; }

    // A request holds nothing here that needs releasing.
    public void Dispose() {}
  }

  public sealed class WiFiDirectConnectionRequestedEventArgs {
    private readonly WiFiDirectConnectionRequest request;

    internal WiFiDirectConnectionRequestedEventArgs(string id) {
      request = new WiFiDirectConnectionRequest(id);
    }

    public WiFiDirectConnectionRequest GetConnectionRequest() { return request; }
  }

  public sealed class WiFiDirectConnectionListener {
    // Played requests go to the listener that the program created last.
    private static WiFiDirectConnectionListener created;

    public WiFiDirectConnectionListener() { created = this; }

    public event TypedEventHandler<
      WiFiDirectConnectionListener,
      WiFiDirectConnectionRequestedEventArgs> ConnectionRequested;

    internal static void Request(string id) {
      created.ConnectionRequested?.Invoke(created, new WiFiDirectConnectionRequestedEventArgs(id));
    }
  }

  public sealed class WiFiDirectDevice {
    // The device opened last for each id; a played "-ID" disconnects it. Events are played on one
    // thread, so no lock is needed.
    private static readonly Dictionary<string, WiFiDirectDevice> Opened =
      new Dictionary<string, WiFiDirectDevice>();

    private WiFiDirectDevice(string id) {
      DeviceId = id;
      ConnectionStatus = WiFiDirectConnectionStatus.Connected;
    }

    public string DeviceId { get; }
    public WiFiDirectConnectionStatus ConnectionStatus { get; private set; }

    public event TypedEventHandler<WiFiDirectDevice, object> ConnectionStatusChanged;

    /// <summary>
    /// Here FromIdAsync always succeeds at once with a device already reported Connected, records
    /// it under its id and writes a line, whereas the Windows call connects to the peer
    /// asynchronously.
    /// </summary>
    public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId) {
      WiFiDirectDevice device = new WiFiDirectDevice(deviceId);
      Opened[deviceId] = device;
      // Standard error, so that standard output stays the program's JSON alone.
      Console.Error.WriteLine("connected " + deviceId);
      return new CompletedOperation<WiFiDirectDevice>(device);
    }

    internal static void Disconnect(string id) {
      WiFiDirectDevice device;
      if (!Opened.TryGetValue(id, out device)) return;
      device.ConnectionStatus = WiFiDirectConnectionStatus.Disconnected;
      device.ConnectionStatusChanged?.Invoke(device, null);
    }

    /// <summary>
    /// Dispose here only writes a line and leaves ConnectionStatus and Opened unchanged, whereas
    /// disposing a Windows device releases its connection.
    /// </summary>
    public void Dispose() {
      Console.Error.WriteLine("closed " + DeviceId);
    }
  }
}

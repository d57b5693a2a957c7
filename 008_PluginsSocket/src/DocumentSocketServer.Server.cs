using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
  /// <summary>
  /// The WebSocket path a browser extension connects to: ws://localhost:8126/
  /// </summary>
  public const string WebSocketPath = "/";

  /// <summary>
  /// Starts the server on this machine's loopback address when it is not listening, as on the first
  /// call or after it stopped; a failed start is logged and tried again on the next call.
  /// </summary>
  private void EnsureServerRunning()
  {
    if (server is { IsListening: true })
    {
      return;
    }

    try
    {
      server = new WebSocketServer(IPAddress.Loopback, port);
      server.AddWebSocketService<DocumentExtension>(WebSocketPath);
      server.Start();
    }
    catch (Exception e)
    {
      ApplicationLog.WriteError(e);
    }
  }
}

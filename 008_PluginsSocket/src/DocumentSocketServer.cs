/*
 * Runs a WebSocket server whose DocumentExtension behavior turns incoming JSON into BrowserMessage
 * objects and stores them in two static caches. Messages that carry a process id are cached by id;
 * the rest are cached by lowercased process name. The static GetDocument and IsPrivate methods
 * look up the same caches, trying the id first and then the name. GetDocument turns the cached
 * message into a DocumentInfo, deriving the name and group when the browser omitted them. A timer
 * calls EnsureServerRunning once a second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using WebSocketSharp.Server;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using Timer = System.Timers.Timer;

#pragma warning disable CA1860

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
  /// <summary>
  /// Keys are lowercased to match GetMessage, which lowercases the incoming process name before
  /// lookup; each listed browser shares the "chrome" name cache entry.
  /// </summary>
  public static Dictionary<string, string> _mapProcessNames = new()
  {
    { "chrome.exe".ToLower(), "chrome" },
    { "google chrome".ToLower(), "chrome" },
    { "brave.exe".ToLower(), "chrome" },
    { "Microsoft Edge".ToLower(), "chrome" },
    { "Opera GX Internet Browser".ToLower(), "chrome" }
  };

  private int port;

  private WebSocketServer server;

  /// <summary>
  /// Both caches are null until an instance is constructed, so the static lookups need the
  /// constructor to have run first.
  /// </summary>
  public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }

  public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

  public DocumentSocketServer()
  {
    // Both caches get a null maximum size and an eight-minute lifetime.
    int? maxSize = null;
    port = 8126;
    var lifeTime = TimeSpan.FromMinutes(8);

    DocumentCacheById = new LruCache<int?, BrowserMessage>(maxSize, lifeTime);
    DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(maxSize, lifeTime);
    EnsureServerRunning();
    // AutoReset makes the timer repeat, so Clear runs every 1000 ms for the life of the process.
    Timer timer = new()
    {
      AutoReset = true,
      Interval = 1000
    };
    timer.Elapsed += Clear;
    timer.Start();
  }

  public static DocumentInfo GetDocument(string processName, int? processId)
  {
    var result = GetMessage(processName, processId);
    // Returns null when neither cache holds a message for this process.
    return result == null ? null : GetDocumentInfo(result); ;
  }

  private static DocumentInfo GetDocumentInfo(BrowserMessage result)
  {
    // A message without a document type is treated as a plain browser page and read from its Url.
    if (result.DocumentType == null)
    {
      return GetDocumentForChrome(result);
    }

    var documentType = result.DocumentType;
    // An explicit DocumentName wins; otherwise it is derived, and a URL that will not parse yields
    // no DocumentInfo at all.
    var documentName = result.DocumentName ?? GetDocumentName(result.Document, documentType);
    if (documentName == null)
    {
      return null;
    }

    var documentGroup = result.DocumentGroup ?? GetDocumentGroupName(documentName, documentType);
    DocumentInfo documentInfo = new()
    {
      DocumentGroupName = documentGroup,
      DocumentName = documentName,
      DocumentType = documentType,
      Title = result.Title
    };

    return documentInfo;
  }

  private static DocumentInfo GetDocumentForChrome(BrowserMessage result)
  {
    // This rewrites the cached message itself, so later lookups of it go straight down the typed
    // path; the recursion stops because DocumentType is now set.
    result.Document = result.Url;
    result.DocumentType = DocumentType.Url;
    return GetDocumentInfo(result);
  }

  private static string GetDocumentName(string document, string documentType)
  {
    var isUrl = documentType == DocumentType.Url;
    if (isUrl)
    {
      // The parsed Uri's string form is the name, so the name may differ in form from the text the
      // browser sent.
      Uri uri = UriParserHelper.TryParse(document);
      if (uri == null)
      {
        return null;
      }

      return uri.ToString();
    }

    return document;
  }

  private static string GetDocumentGroupName(string documentName, string documentType)
  {
    // URLs group by host, files by Path.GetFileName (so "C:\docs\report.txt" groups as
    // "report.txt"), and any other type groups under its own name.
    var isUrl = documentType == DocumentType.Url;
    if (!isUrl)
    {
      var isFile = documentType == DocumentType.File;
      if (!isFile)
      {
        return documentName;
      }
    }
    else
    {
      var uri = UriParserHelper.TryParse(documentName);
      if (uri == null)
      {
        return null;
      }

      return uri.Host;
    }

    var documentGroup = Path.GetFileName(documentName);
    return documentGroup;
  }

  public static bool? IsPrivate(string processName, int? processId)
  {
    var result = GetMessage(processName, processId);
    return result == null ? null : result.IsPrivate;
  }

  private static BrowserMessage GetMessage(string processName, int? processId)
  {
    // The id cache is tried first; processName must be non-null when it misses, because it is
    // lowercased unconditionally.
    BrowserMessage result = DocumentCacheById.GetValueOrDefault(processId);
    if (result == null)
    {
      // Example: "Google Chrome" lowercases to "google chrome", maps to "chrome", and reads the
      // "chrome" entry; an unmapped name is looked up lowercased as it is.
      result = DocumentCacheByProcessName.GetValueOrDefault(
        _mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower()
        ?? processName.ToLower());
    }

    return result;
  }

  private void Clear(object sender, ElapsedEventArgs e)
  {
    EnsureServerRunning();
  }
}

/// <summary>
/// Handles each WebSocket connection; only OnMessage does work, and the open, close and error
/// handlers are empty.
/// </summary>
public class DocumentExtension : WebSocketBehavior
{
  public DocumentExtension()
  {
    // Tells websocket-sharp to ignore extensions the client requests in the handshake.
    IgnoreExtensions = true;
  }

  protected override void OnMessage(MessageEventArgs e)
  {
    BrowserMessage message = Newtonsoft.Json.JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
    // Routes by id when present; otherwise ProcessName is required, and is lowercased to match
    // GetMessage.
    if (message.ProcessId.HasValue)
    {
      DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
    }
    else
    {
      DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
    }
  }

  protected override void OnOpen()
  {
  }

  protected override void OnClose(CloseEventArgs e)
  {
  }

  protected override void OnError(ErrorEventArgs e)
  {
  }
}

/*
 * Reports an application's private or public mode from the browser's cached IsPrivate flag, at
 * high priority among status providers.
 */
using Finkit.ManicTime.Shared.Interfaces;
using ManicTime.Client.Tracker.EventTracking.Constants;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.High)]
public class SocketStatusProvider : IApplicationStatusProvider
{
  public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
  {
    var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
    // Returns null when no message or flag exists, so other providers can decide; false maps to
    // PublicMode and true to PrivateMode.
    return !isPrivate.HasValue ? null : (isPrivate == false) ? ApplicationStatus.PublicMode : ApplicationStatus.PrivateMode;
  }
}

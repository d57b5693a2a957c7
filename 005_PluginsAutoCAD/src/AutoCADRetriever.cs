using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoCAD;

/// <summary>
/// Cached documents are kept until the CAD application exits.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.UntilApplicationExits)]
public class AutoCADRetriever : DocumentRetreiverBase
{
	private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

	/// <summary>
	/// Only a process named exactly "acad", in any letter case, selects this retriever.
	/// </summary>
	protected override bool CheckForProcess(ApplicationInfo application) => string.Equals(application.ProcessName, "acad", StringComparison.InvariantCultureIgnoreCase);

	private readonly Dictionary<string, DocumentInfo> cache = [];
}

using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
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

	/// <summary>
	/// The drawing open in the running application, kept in the cache under the window title. While the
	/// application is busy, the cached answer for that title stands, and no error is logged.
	/// </summary>
	protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
	{
		object acad = null;
		try
		{
			acad = MarshalEx.GetActiveObject("AutoCAD.Application");
			var activeDocument = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(acad).ActiveDocument;
			string fullName = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(activeDocument).FullName;
			if (string.IsNullOrEmpty(fullName))
				return null;

			return cache[application.WindowTitle] = new DocumentInfo
			{
				DocumentGroupName = Path.GetFileName(fullName),
				DocumentName = fullName,
				DocumentType = "File"
			};
		}
		catch (COMException e) when ((uint)e.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
		{
			return cache.GetValueOrDefault(application.WindowTitle);
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
			return null;
		}
		finally
		{
			if (acad != null)
				Marshal.ReleaseComObject(acad);
		}
	}
}

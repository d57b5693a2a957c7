/*
 * Reports which diagram the running Visio instance has open to the document-tracking base class.
 * CheckForProcess limits the retriever to processes named visio. GetDocumentInfo keys an
 * instance-wide dictionary by window title and reaches the application through COM only when a
 * title has no entry yet. The active document's full path becomes the document name, and its
 * directory becomes the group name. A retry-later COM rejection yields null and stores nothing, so
 * that title is queried again next time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.IO;
using Finkit.ManicTime.Common.Win32.COM;
using Microsoft.CSharp.RuntimeBinder;

namespace Plugins.Visio
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByWindowTitle)]
    public class VisioRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // Only the whole process name qualifies, compared without regard to case.
            var result = string.Equals(application.ProcessName, "visio", StringComparison.CurrentCultureIgnoreCase);
            return result;
        }

        

        /// <summary>
        /// Null answers are stored too, so a title whose document had no path keeps answering null.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> _documentsByTitle = new Dictionary<string, DocumentInfo>();
        const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

        private DocumentInfo TryGetInfoFromVisio()
        {
            dynamic visio = null;
            try
            {
                visio = MarshalEx.GetActiveObject("Visio.Application");

                var active = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(visio).ActiveDocument;
                var fullName = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(active).FullName;
                // With no path there is nothing to report.
                if (string.IsNullOrEmpty(fullName))
                    return null;

                var result = new DocumentInfo();
                result.DocumentGroupName = Path.GetDirectoryName(fullName);
                result.DocumentName = fullName;
                result.DocumentType = "visio document";

                return result;
            }
            finally
            {
                // Runs on success, early return and exception alike.
                if (visio != null)
                    Marshal.ReleaseComObject(visio);
            }

        }

        /// <summary>
        /// Answers from the cache when the window title is known; otherwise reads the active diagram and
        /// keeps the answer under the title. A busy application answers none for now and is asked again.
        /// </summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (_documentsByTitle.TryGetValue(application.WindowTitle, out var cached))
                return cached;

            try
            {
                // The assignment's value is returned. An exception skips the store.
                return _documentsByTitle[application.WindowTitle] = TryGetInfoFromVisio();
            }
            catch (COMException e) when ((uint)e.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
            {
                return null;
            }
        }
    }
}

/*
 * Maps a tracked application's window title to a document group and name, using tab-separated
 * regex rules from a local and a common rules file. Rules load lazily on first use of Rules, with
 * local rules placed ahead of common ones so they are tried first. Reading the local path also
 * starts a file watcher, and its change event clears the cached rules so the next call reloads
 * them. GetDocument checks a per-application recent-file cache, then tries matching rules in
 * order, and can take the document name from a jump-list recent file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		/// <summary>
		/// Guards rulesCached, the watcher and the recent-file cache across GetDocument, Dispose
		/// and the watcher's change event.
		/// </summary>
		private readonly object syncObject = new object();

		private readonly string applicationDataDir;
		private readonly string commonApplicationDataDir;
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly RecentFileCache recentFileCache;

		private CustomTitleFileWatcher rulesFileWatcher;

		private string localRulesFilePathCached;
		private string commonRulesFilePathCached;

		private RuleEntry[] rulesCached;

		private string LocalRulesFilePath
		{
			get
			{
				// Only the first access computes the path and starts the watcher, so only the
				// local file is watched for changes.
				if (this.localRulesFilePathCached == null)
				{
					this.localRulesFilePathCached = this.GetLocalRulesFilePath();

					this.TryStartRulesFileWatcher();
				}

				return this.localRulesFilePathCached;
			}
		}

		private string CommonRulesFilePath => this.commonRulesFilePathCached ?? (this.commonRulesFilePathCached = this.GetCommonRulesFilePath());

		private RuleEntry[] Rules
		{
			get
			{
				return this.rulesCached ?? (this.rulesCached = LoadRules(this.LocalRulesFilePath).Union(LoadRules(this.CommonRulesFilePath)).ToArray());
			}
		}

		public CustomTitleRetreiver(
			string commonRulesDir,
			string localRulesDir,
			JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			this.commonApplicationDataDir = commonRulesDir;
			this.applicationDataDir = localRulesDir;

			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;

			this.recentFileCache = new RecentFileCache();
		}

		public string GetCommonRulesFilePath()
		{
			return Path.Combine(this.commonApplicationDataDir, "Plugins.CustomTitle.Rules.CSV");
		}

		public string GetLocalRulesFilePath()
		{
			return Path.Combine(this.applicationDataDir, "CustomTitle.Rules.CSV");
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			lock (this.syncObject)
			{
				if (this.Rules == null)
				{
					return null;
				}

				// A cache hit returns early and skips rule matching.
				var cachedDocument = this.recentFileCache.GetOrClearFromCache(application);
				if (cachedDocument != null)
				{
					return cachedDocument;
				}

				// The first rule that yields a non-empty group name wins.
				foreach (var rule in this.Rules.Where(r => String.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
				{
					var documentName = "";
					var groupName = "";

					// With a replacement, every match in the title is rewritten and any unmatched
					// text stays. For example, the title "Report.docx - Word" with pattern "(.*) -
					// Word" and replacement "$1" gives "Report.docx".
					if (rule.GroupReplacement != null)
					{
						if (!TryApplyReplace(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out var replacedGroup))
							continue;

						groupName = replacedGroup;
					}
					else
					{
						// Without a replacement, the first non-empty trimmed capture group is
						// used. A pattern with no capture groups leaves the group empty, so the
						// rule is skipped.
						var groupMatch = Regex.Match(application.WindowTitle, rule.GroupPattern);
						if (groupMatch.Success && groupMatch.Groups.Count >= 2)
						{
							for (var i = 1; i < groupMatch.Groups.Count; i++)
							{
								groupName = groupMatch.Groups[i].ToString().Trim();
								if (!String.IsNullOrEmpty(groupName))
									break;
							}
						}
					}

					if (rule.NamePattern != null)
					{
						if (rule.NameReplacement != null)
						{
							if (!TryApplyReplace(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out var replacedName))
								continue;

							documentName = replacedName;
						}
						else
						{
							var nameMatch = Regex.Match(application.WindowTitle, rule.NamePattern);
							if (nameMatch.Success && nameMatch.Groups.Count >= 2)
							{
								for (var i = 1; i < nameMatch.Groups.Count; i++)
								{
									documentName = nameMatch.Groups[i].ToString().Trim();
									if (!String.IsNullOrEmpty(documentName))
										break;
								}
							}
						}
					}
					else
						documentName = groupName;

					// A rule counts only if it yields a group name; an empty document name is
					// still accepted.
					if (String.IsNullOrEmpty(groupName))
						continue;

					if (jumpListRecentFileRetriever.IsEnabled)
					{
						var result = jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId.Value);
						var recentFile = result.RecentFilePath;
						var wasCached = result.WasCached;

						var document = new DocumentInfo
						{
							DocumentGroupName = groupName,
							DocumentName = recentFile ?? documentName,
							DocumentType = "Title"
						};

						// The document is cached only when the jump-list lookup was cached and
						// either found a file or CheckJumpListFileRetryExceeded returns true.
						// Otherwise the next call evaluates the rules and asks the jump list
						// again.
						if (wasCached)
						{
							if (recentFile != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
								recentFileCache.Cache(application, document);
						}

						return document;
					}
					else
					{
						var document = new DocumentInfo
						{
							DocumentGroupName = groupName,
							DocumentName = documentName,
							DocumentType = "Title"
						};

						recentFileCache.Cache(application, document);

						return document;
					}
				}

				return null;
			}

			// Counts matches through the evaluator, and match.Result expands $1-style references.
			// It returns false when nothing matched, so the caller skips the rule even though
			// value then holds the unchanged title.
			bool TryApplyReplace(string windowTitle, string regexp, string replace, out string value)
			{
				var replaceCount = 0;

				value = Regex.Replace(windowTitle, regexp, match =>
				{
					replaceCount++;
					return match.Result(replace);
				});

				return replaceCount > 0;
			}
		}

		public void Dispose()
		{
			lock (this.syncObject)
			{
				this.DisposeRulesFileWatcher();
			}
		}

		/// <summary>
		/// Any earlier watcher is released before a new one is created. Failures are logged and
		/// swallowed, so rules still load but will not reload on change.
		/// </summary>
		private void TryStartRulesFileWatcher()
		{
			try
			{
				this.DisposeRulesFileWatcher();

				this.rulesFileWatcher = new CustomTitleFileWatcher(this.localRulesFilePathCached);
				this.rulesFileWatcher.Changed += this.OnRulesFileWatcherChanged;

				this.rulesFileWatcher.Start();
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
			}
		}
		private void DisposeRulesFileWatcher()
		{
			if (this.rulesFileWatcher == null)
				return;

			this.rulesFileWatcher.Stop();
			this.rulesFileWatcher.Changed -= this.OnRulesFileWatcherChanged;
			this.rulesFileWatcher = null;
		}
		/// <summary>
		/// Only clears the cache here, so the reload happens inside the next GetDocument rather
		/// than on the event's thread.
		/// </summary>
		private void OnRulesFileWatcherChanged(object sender, EventArgs args)
		{
			lock (this.syncObject)
			{
				this.rulesCached = null;
			}
		}

		/// <summary>
		/// A missing file leaves configString empty, giving no rules; any exception is logged and
		/// an empty array returned. Columns used: 0 process, 1 group pattern, 4 name pattern, 6
		/// name replacement, 7 group replacement; the other columns are ignored.
		/// </summary>
		private static RuleEntry[] LoadRules(string filePath)
		{
			try
			{
				var configString = "";
				IOHelper.PerformIOActionWithRetry(() => 
				{ if (File.Exists(filePath)) 
					configString = File.ReadAllText(filePath, Encoding.UTF8);
				});

				// Lines end in CR LF or LF. Lines starting with '#' and lines whose first tab
				// is missing or at position zero are dropped.
				return configString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
										.Where(c => !c.StartsWith("#") && c.IndexOfAny(new[] { '\t' }) > 0)
										.Select(c =>
										{
											// The filter keeps only lines that contain a tab, so
											// index 1 always exists.
											var splitConfig = c.Split('\t');

											return new RuleEntry
											{
												ProcessName = splitConfig[0].Trim(),
												GroupPattern = splitConfig[1].Trim(),
												NamePattern = GetPart(splitConfig,4),
												GroupReplacement = GetPart(splitConfig,7),
												NameReplacement = GetPart(splitConfig,6)
											};
										})
										.ToArray();
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
				return new RuleEntry[0];
			}			
		}

		private class RuleEntry
		{
			public string ProcessName { get; set; }

			public string GroupPattern { get; set; }

			public string NamePattern { get; set; }

			public string GroupReplacement { get; set; }

			public string NameReplacement { get; set; }
		}
		
		/// <summary>
		/// Returns null for an index past the end or a blank cell, so missing optional columns read
		/// as unset. For example, a five-column line gives null at indexes 6 and 7.
		/// </summary>
		internal static string? GetPart(string[] array, int index)
		{
			if (array.Length <= index)
				return null;
			
			var value = array[index]?.Trim();
			if (String.IsNullOrEmpty(value))
				return null;

			return value;
		}
	}
}

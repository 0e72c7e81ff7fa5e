/*
 * Applies build settings from a Rhapsody configuration info message to the connected C/C++
 * project. The message's user variables become a macro table first; include paths and library
 * entries are expanded through it, while preprocessor symbols and dependent configuration ids are
 * split on ';' as they stand. Exception handling is read from the compiler flags, and everything
 * goes to the project in one SetCppBuildSettings call.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	/// <summary>
	/// Update VS project based on configuration info message.
	/// </summary>
	internal class UpdatePropertiesTask : TaskBase
	{
		private readonly ConfigInfoMessage message;
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly string rhapsodyId;

		private const string me = "UpdatePropertiesTask";

		public UpdatePropertiesTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, 
			string rhapsodyId, ConfigInfoMessage message)
			: base(visualStudio)
		{
			this.message = Utils.ThrowIfNull(message, nameof(message), me);
			this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), me);
			this.rhapsodyId = Utils.ThrowIfNull(rhapsodyId, nameof(rhapsodyId), me);
		}

		protected override void doExecute()
		{
			// Nothing happens unless the message asks for a build settings update and names a
			// configuration GUID.
			if (message.UpdateBuildSettings && Utils.NotEmpty(message.ConfigGUID))
			{
				IProject c = visualStudio.GetProjectByRhapsodyConfigurationGuid(message.ConfigGUID);
				if (c != null && c.IsCOrCppProject())
				{
					visualStudio.Logger.Trace("Updating C/C++ build settings using variables: " + message.UserVariables);
					Macros macros = new Macros(message.UserVariables, visualStudio.Logger);

					string[] additionalInclude = getAdditionalIncludes(message, macros);
					string[] preprocessor = ExtensionUtils.SplitNoEmpty(message.PrepDefSymbols, ';');
					VisualStudioCppExceptionHandling exceptionHandling = getExceptionHandling(message);
					getLibraries(message, macros, out string[] libraryDirs, out string[] libraryDependencies);
					string[] dependencies = ExtensionUtils.SplitNoEmpty(message.DependedConfigsIDs, ';');

					c.SetCppBuildSettings(additionalInclude, preprocessor, exceptionHandling, libraryDirs,
						libraryDependencies, dependencies);
				}
				else
				{
					visualStudio.Logger.Trace("Skipping the update of C/C++ build settings, no connected project is not found or it is not a C/C++ project.");
				}
			}
		}

		private static void getLibraries(ConfigInfoMessage message, Macros macros, out string[] libraryDirectories, out string[] dependencies)
		{
			libraryDirectories = Array.Empty<string>();
			dependencies = Array.Empty<string>();

			var libs = ExtensionUtils.SplitNoEmpty(message.Libraries, ';');
			
			List<string> dirs = new List<string>();
			List<string> deps = new List<string>();

			// Slash mode is on only when the whole library list holds both the \LangCpp\lib\ and
			// \LangC\lib\ markers, compared case-insensitively.
			bool convertSlashes = message.Libraries.IndexOf("\\LangCpp\\lib\\", StringComparison.CurrentCultureIgnoreCase) != -1 &&
				message.Libraries.IndexOf("\\LangC\\lib\\", StringComparison.CurrentCultureIgnoreCase) != -1;
			foreach (var lib in libs.Where(x => Utils.NotWhitespace(x)))
			{
				string dir = string.Empty;
				string dep = lib;
				// Default mode splits at the last backslash: with R=C:\r, ${R}\lib\foo.lib gives
				// directory C:\r\lib and dependency foo.lib, while -lm with no backslash gives
				// only the dependency m.
				if (!convertSlashes)
				{
					int lastSlash = lib.LastIndexOf("\\");
					if (lastSlash != -1)
					{
						dir = lib.Substring(0, lastSlash);
						dir = macros.Expand(dir);
						dep = lib.Substring(lastSlash + 1);
					}
					// Only a leading "-l" is removed, so "-lfoo" becomes "foo".
					if (dep.StartsWith("-l")) dep = dep.Substring(2);
				}
				else
				{
					int langCIdx = lib.IndexOf("\\LangC\\lib\\", StringComparison.CurrentCultureIgnoreCase);
					if (langCIdx == -1)
					{
						langCIdx = lib.IndexOf("\\LangCpp\\lib\\", StringComparison.CurrentCultureIgnoreCase);
					}

					// An entry that holds either marker keeps no directory and is passed whole,
					// unexpanded, as the dependency.
					if (langCIdx == -1)
					{
						// if path is not standard, then try using the last slash, if found.
						int lastSlash = lib.LastIndexOf("\\");
						if (lastSlash != -1)
						{
							dir = lib.Substring(0, lastSlash);
							dir = macros.Expand(dir);
							dep = lib.Substring(lastSlash + 1);
						}
					}
					if (dep.StartsWith("-l")) dep = dep.Substring(2);
				}

				// Duplicates are dropped by exact, case-sensitive comparison, keeping first-seen
				// order.
				if (dir != string.Empty && !dirs.Contains(dir))
				{
					dirs.Add(dir);
				}

				if (dep != string.Empty && !deps.Contains(dep))
				{
					deps.Add(dep);
				}
			}

			libraryDirectories = dirs.ToArray();
			dependencies = deps.ToArray();
		}

		private VisualStudioCppExceptionHandling getExceptionHandling(ConfigInfoMessage message)
		{
			// /EHa is tested first, so flags holding both choose YesWithSEH; flags with neither,
			// such as /EHs alone, give Unknown.
			if (message.CompilerFlags.Contains("/EHa"))
			{
				return VisualStudioCppExceptionHandling.YesWithSEH;
			}
			if (message.CompilerFlags.Contains("/EHsc"))
			{
				return VisualStudioCppExceptionHandling.Yes;
			}
			return VisualStudioCppExceptionHandling.Unknown;
		}

		private static string[] getAdditionalIncludes(ConfigInfoMessage message, Macros macros)
		{
			// Include directories, include path symbols and the additional path are expanded
			// separately and joined with ';', the last two only when not empty.
			string all = macros.Expand(message.IncludeDirectories);
			if (Utils.NotEmpty(message.IncludePathSymbols))
			{
				all += ";" + macros.Expand(message.IncludePathSymbols);
			}

			if (Utils.NotEmpty(message.AdditionalPath))
			{
				all += ";" + macros.Expand(message.AdditionalPath);
			}

			// Rhapsody does not use forward slash, so this code turns it into a backslash.
			all = all.Replace(";;", ";");
			all = all.Replace("/", "\\");

			return ExtensionUtils.SplitNoEmpty(all, ';');
		}

		private class Macros
		{
			/// <summary>
			/// Maps variable names to values; keys are matched exactly as written.
			/// </summary>
			private Dictionary<string, string> macros = new Dictionary<string, string>();

			public Macros(string userVariables, IVisualStudioLogger logger)
			{
				if (Utils.NotEmpty(userVariables))
				{
					// An empty entry, as from a trailing ';', also has no '=' and is logged as
					// malformed.
					var keyvals = userVariables.Split(';');
					foreach (var keyval in keyvals)
					{
						// Entries with zero or several '=' are logged and skipped; a repeated key
						// keeps its last value.
						var lst = keyval.Split('=');
						if (lst.Length == 2)
						{
							macros[lst[0]] = lst[1];
						}
						else
						{
							// The whole variables string is logged, not the failing entry.
							logger.Error($"Unexpected macro variables format '{userVariables}'.");
						}
					}
				}
			}

			public void AddIfNew(string key, string value)
			{
				// Unlike the constructor, where the last value wins, an existing key keeps its
				// value.
				if (!macros.ContainsKey(key))
				{
					macros.Add(key, value);
				}
			}

			public string Expand(string text)
			{
				// Each key replaces both its ${key} and $(key) forms; with ROOT=C:\x, $(ROOT)/inc
				// becomes C:\x/inc. A value holding another macro is expanded only if that key
				// comes later in the loop over Keys.
				foreach (var key in macros.Keys)
				{
					string v1 = "${" + key + "}";
					string v2 = "$(" + key + ")";
					string val = macros[key];

					if (text.Contains(v1))
					{
						text = text.Replace(v1, val);
					}

					if (text.Contains(v2))
					{
						text = text.Replace(v2, val);
					}
				}
				return text;
			}
		}
	}
}

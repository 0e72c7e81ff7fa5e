/*
 * Lazily reads the product version from a VersionNumber.h header embedded as a manifest resource
 * in the executing assembly, and caches the parsed RhapsodyVersion. The quoted values of
 * rhp_version_id_str and rhp_ifix_str go to RhapsodyVersion.TryParse. A missing resource or line,
 * or a failed parse, yields null, which isn't cached, so the next access tries again.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
	static class CurrentRhapsodyVersion
	{
		private static RhapsodyVersion currentVersion;
		public static RhapsodyVersion CurrentVersion => currentVersion ?? (currentVersion = GetCurrentRhapsodyVersion());

		private static RhapsodyVersion GetCurrentRhapsodyVersion()
		{
			return GetCurrentRhapsodyVersionNumber(out string version, out string ifix)
				&& RhapsodyVersion.TryParse(version, ifix, out RhapsodyVersion rhapsodyVersion)
				? rhapsodyVersion : null;
		}

		/// <summary>
		/// Takes the first line containing key anywhere and returns the trimmed text between its
		/// first '=' and the following ';', with the enclosing double quotes removed; e.g. key =
		/// "8.4"; gives 8.4. Unquoted or incomplete lines give false and an empty value.
		/// </summary>
		private static bool ReadValue(string[] lines, string key, out string value)
		{
			value = string.Empty;
			string definition = lines.FirstOrDefault(x => x.Contains(key));

			if (definition != null)
			{
				int start = definition.IndexOf('=');

				if (start >= 0)
				{
					int end = definition.IndexOf(';', start);

					if (end > 0)
					{
						string quoted = definition.Substring(start + 1, end - start - 1).Trim();

						if (quoted.StartsWith("\"") && quoted.EndsWith("\""))
						{
							value = quoted.Substring(1, quoted.Length - 2);
							return true;
						}
					}
				}
			}

			return false;
		}

		private static bool GetCurrentRhapsodyVersionNumber(out string version, out string ifix)
		{
			version = string.Empty;
			ifix = string.Empty;

			// Opens the first resource ending in VersionNumber.h, whatever its namespace prefix.
			string resource = Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("VersionNumber.h"));
			if (resource != null)
			{
				using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)))
				{
					string[] lines = reader.ReadToEnd().Split('\n');

					if (ReadValue(lines, "rhp_version_id_str", out version))
					{
						ReadValue(lines, "rhp_ifix_str", out ifix);
						return true;
					}
				}
			}

			return false;
		}
	}
}

using System.Collections.Generic;

namespace PullingCollect
{
	/// <summary>
	/// The texts of the user interface by key, for each language.
	/// </summary>
	internal static class Translations
	{
		internal const string DefaultLanguage = "English";

		private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>
		{
			[DefaultLanguage] = new Dictionary<string, string>
			{
				["aboutToolStripMenuItem"] = "About...",
				["saveProjectChanges_MsgBoxText"] = "Do you want to save the changes of \"{0}\"?",
				["saveProjectChanges_MsgBoxTitle"] = "Unsaved changes",
				["legacyFile_MsgBoxText"] = "\"{0}\" is a project file of an old format that this program cannot open.",
				["errorReport_MsgBoxTitle"] = "Error",
				["errorReport_MsgBoxText"] = "An error occurred and was reported:\r\n{0}",
				["plotTitle_Inclino"] = "Tilt",
				["plotTitle_Elasto"] = "Elongation",
				["xAxisTitle"] = "Force [kN]",
				["yAxisTitle_Inclino"] = "Tilt [°]",
				["yAxisTitle_Elasto"] = "Elongation [‰]",
			},
		};

		internal static IEnumerable<string> Languages => tables.Keys;

		internal static string CurrentLanguage { get; set; } = DefaultLanguage;

		/// <summary>
		/// The text of the key in the current language, else in English, else the key itself.
		/// </summary>
		internal static string Get(string key) => Get(key, key);

		internal static string Get(string key, string defaultText)
		{
			if (tables.TryGetValue(CurrentLanguage ?? DefaultLanguage, out var table) && table.TryGetValue(key, out var text)) { return text; }
			return tables[DefaultLanguage].TryGetValue(key, out text) ? text : defaultText;
		}
	}
}

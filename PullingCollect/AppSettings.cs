using System;
using System.IO;
using Newtonsoft.Json;
using Zennorio.Log;
using Zennorio.WinForms.Utils;

namespace PullingCollect
{
	/// <summary>
	/// The settings of the pulling-test programs, kept as JSON in the settings folder.
	/// </summary>
	internal static class AppSettings
	{
		internal static readonly string SettingsDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zennorio", "PullingTest");

		private static string SettingsFilePath => Path.Combine(SettingsDirPath, "settings.json");

		private class SettingsData
		{
			public string Language { get; set; } = Translations.DefaultLanguage;
			public WindowStatus PullingView_MainWindowStatus { get; set; }
		}

		private static SettingsData data = new SettingsData();

		/// <summary>
		/// The settings as last loaded or saved, to tell whether they have changed since.
		/// </summary>
		private static string savedJson = JsonConvert.SerializeObject(data);

		internal static string Language
		{
			get => data.Language;
			set => data.Language = value;
		}

		internal static WindowStatus PullingView_MainWindowStatus
		{
			get => data.PullingView_MainWindowStatus;
			set => data.PullingView_MainWindowStatus = value;
		}

		internal static bool TryLoadSettings()
		{
			try
			{
				if (!File.Exists(SettingsFilePath)) { return false; }
				var json = File.ReadAllText(SettingsFilePath);
				data = JsonConvert.DeserializeObject<SettingsData>(json) ?? new SettingsData();
				savedJson = JsonConvert.SerializeObject(data);
				return true;
			}
			catch (Exception ex)
			{
				FLog.Error("Failed to load the settings!", ex);
				return false;
			}
		}

		internal static bool TrySaveSettingsIfChanged()
		{
			try
			{
				var json = JsonConvert.SerializeObject(data);
				if (json == savedJson) { return true; }
				Directory.CreateDirectory(SettingsDirPath);
				File.WriteAllText(SettingsFilePath, json);
				savedJson = json;
				return true;
			}
			catch (Exception ex)
			{
				FLog.Error("Failed to save the settings!", ex);
				return false;
			}
		}

		/// <summary>
		/// Lets the log go to files in the logs folder of the settings.
		/// </summary>
		internal static void EnableFileLogging()
		{
			FLog.LogDirPath = Path.Combine(SettingsDirPath, "logs");
			FLog.AllowCreatingLogFiles = true;
		}
	}
}

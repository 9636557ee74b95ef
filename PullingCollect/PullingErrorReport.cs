/*
 * Records an unhandled exception by logging it, writing a text report into a reports folder under
 * the settings directory and showing an error message box. Each report file is named with a UTC
 * timestamp plus a random GUID, so two reports written in the same millisecond still get separate
 * files. BeginSendUnsentReports later runs on a thread-pool task and uploads each saved .txt
 * report under its file name. A failure to save is only logged, so the message box still appears.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.Log;
using Zennorio.WebServices;

namespace PullingCollect
{
	/// <summary>
	/// Logs unhandled errors, saves a report of each and sends the saved reports to the maker.
	/// </summary>
	internal static class PullingErrorReport
	{
		private static string UnsentReportsDirPath => Path.Combine(AppSettings.SettingsDirPath, "reports");

		/// <summary>
		/// The informational version of the program, e.g. "1.0.0+commit".
		/// </summary>
		internal static string GetRawVersionString()
		{
			var assembly = typeof(PullingErrorReport).Assembly;
			// Falls back to the assembly version when the informational version attribute is
			// absent.
			return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version.ToString();
		}

		internal static void HandleException(Exception ex, [CallerFilePath] string file = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0)
		{
			FLog.Error("Unhandled exception!", ex, file, method, line);
			try
			{
				Directory.CreateDirectory(UnsentReportsDirPath);
				var report = $"Version: {GetRawVersionString()}{Environment.NewLine}Time: {DateTime.UtcNow:o}{Environment.NewLine}Where: {file}:{line} {method}{Environment.NewLine}{ex}";
				File.WriteAllText(Path.Combine(UnsentReportsDirPath, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.txt"), report);
			}
			catch (Exception ex2)
			{
				FLog.Error("Failed to save the error report!", ex2);
			}

			MessageBox.Show(string.Format(Translations.Get("errorReport_MsgBoxText"), ex?.Message), Translations.Get("errorReport_MsgBoxTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Sends the saved reports in the background; each sent report is deleted.
		/// </summary>
		internal static void BeginSendUnsentReports() => Task.Run(() =>
		{
			if (!Directory.Exists(UnsentReportsDirPath)) { return; }
			foreach (var reportPath in Directory.GetFiles(UnsentReportsDirPath, "*.txt"))
			{
				try
				{
					ZennorioWebService.SendErrorReport(Path.GetFileName(reportPath), File.ReadAllText(reportPath));
					// The delete is reached only after the send returns; if the send throws, the
					// report stays and is sent again on the next call.
					File.Delete(reportPath);
				}
				catch (Exception ex)
				{
					FLog.Warn($"Failed to send error report \"{reportPath}\"!", ex);
				}
			}
		});
	}
}

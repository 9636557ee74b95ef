using CommandLine;
using Zennorio.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PullingCollect
{
	/// <summary>
	/// Helper class for holding the command line arguments and parsing them.
	/// </summary>
	internal class CommandLineOptions
	{
		/// <summary>
		/// Parses and stores the command line options (static singleton).
		/// </summary>
		/// <param name="options">The parsed options.</param>
		/// <param name="errors">The errors during parsing (can contain the help or version request as a parse error).</param>
		public static void Parse(out CommandLineOptions options, out Error[] errors)
		{
			CommandLineOptions opt = null;
			Error[] err = null;
			// Element 0 of GetCommandLineArgs is the executable path, not an option, so it is
			// skipped before parsing.
			var args = Environment.GetCommandLineArgs().Skip(1);
			var parser = new Parser((ParserSettings with) =>
			{
				// Case-insensitive so that "--SkipPort" and "--skipport" both bind to the same
				// option.
				with.CaseSensitive = false;
			});
			parser.ParseArguments<CommandLineOptions>(args)
				.WithParsed<CommandLineOptions>((opt_) => { opt = opt_; })
				.WithNotParsed((err_) => { err = err_.ToArray(); });

			// Exactly one of options and errors is non-null after parsing; the other stays null.
			options = opt;
			errors = err;
		}

		/// <summary>
		/// Use this to pass the parse options to PullingCollect in the case it restarts.
		/// </summary>
		internal static readonly string NoRestartCmdLineArg = $"--{NoRestartOptionName}";

		/// <summary>
		/// This constant is the command line option name of the <see cref="NoRestart"/> property.
		/// </summary>
		private const string NoRestartOptionName = "norestart";

		/// <summary>
		/// Indicates that the process should not restart itself.
		/// Ensures the process restarts itself at most once.
		/// </summary>
		[Option(NoRestartOptionName, Default = false, Required = false, HelpText = "Indicates that the process should not restart itself. Ensures the process restarts itself at most once.")]
		public bool NoRestart { get; set; }

		/// <summary>
		/// The COM port names to not even try to open.
		/// </summary>
		[Option("skipPort", Default = null, Required = false, Separator = ',', HelpText = "The COM port names to not even try to open.")]
		public IEnumerable<string> PortsToSkip { get; set; }

		/// <summary>
		/// The COM port names to close in the PullingCollect that is already running.
		/// E.g. as we want to use the bluetooth scale with a different software temporarily.
		/// </summary>
		[Option("dropPort", Default = null, Required = false, Separator = ',', HelpText = "The COM port names to close in the PullingCollect that is already running.")]
		public IEnumerable<string> PortsToDrop { get; set; }

		/// <summary>
		/// Enable more verbose log to the console window.
		/// For debugging serial port open failures.
		/// </summary>
		[Option("debugLog", Default = false, Required = false, HelpText = "Enables additional debug logging into a console window and an extra log file.")]
		public bool DebugLog { get; set; }

		/// <summary>
		/// Tries to notice parsing errors and log them.
		/// </summary>
		/// <param name="errors">The errors form the command line parser.</param>
		public static void LogErrors(Error[] errors)
		{
			// Only the first error decides whether this is a help or version request; later errors
			// are not checked for that.
			bool is_first_error = true;
			var sb = new StringBuilder();

			foreach (var err in errors)
			{
				if (is_first_error)
				{
					// A help or version request is reported by the parser as an error, so nothing
					// is logged as a failure in that case.
					if (err.Tag == ErrorType.HelpRequestedError || err.Tag == ErrorType.HelpVerbRequestedError || err.Tag == ErrorType.VersionRequestedError) { return; }

					is_first_error = false;
				}

				// Missing required options get a readable message with the option name; other
				// errors use their ToString text.
				sb.AppendLine(err is MissingRequiredOptionError optMissing ? $"Missing required option: {optMissing.NameInfo.NameText}" : err.ToString());
			}

			// Details:
			// https://github.com/commandlineparser/commandline/blob/master/docs/ErrorHandling.md
			if (sb.Length == 0) { return; }

			// The header is prepended only when at least one real error was collected.
			sb.Insert(0, $"Failed to parse command line arguments! Error(s):{Environment.NewLine}");
			var logText = sb.ToString().Trim();
			FLog.Warn(logText);
			Console.WriteLine(logText);
		}
	}
}

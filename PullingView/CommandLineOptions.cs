/*
 * Describes the process's command-line arguments: a case-insensitive "norestart" flag and an
 * optional positional project file. Parse reads the real process arguments and gives back either
 * the parsed options or the parser errors, never both. LogErrors turns those errors into one
 * warning that goes to the log and to the console.
 */
using System;
using CommandLine;
using CommandLine.Text;
using Zennorio.Log;
using System.Linq;

namespace PullingView
{
	internal class CommandLineOptions
	{
        private const string NoRestartOptionName = "norestart";
        /// <summary>
        /// This is the long-form spelling of the flag, the same text that the Option attribute
        /// below binds to NoRestart.
        /// </summary>
        internal static readonly string NoRestartCmdLineArg = "--" + NoRestartOptionName;

        [Option(NoRestartOptionName, Required = false, HelpText = "Indicates that the process should not restart itself. Ensures the process restarts itself at most once.", Default = false)]              
        public bool NoRestart { get; set; } 

	    [Value(0, Required = false, HelpText = "The optional project file to open after starting.", Default = null)]
	    public string ProjectFile { get; set; }

        public static void Parse(out CommandLineOptions options, out Error[] errors)
        {
            var parser = new Parser(with => with.CaseSensitive = false);
            CommandLineOptions tmpOpt = null;
            Error[] tmpErr = null;

	        string[] args = System.Environment.GetCommandLineArgs();

            // The first element of GetCommandLineArgs is the executable path, so it is skipped
            // before parsing.
            parser.ParseArguments<CommandLineOptions>(args.Skip(1))
                .WithParsed(opt => tmpOpt = opt)
                .WithNotParsed(err => tmpErr = err.ToArray());

            // On success options is set and errors stays null. On failure options is null and
            // errors holds every parser error.
            options = tmpOpt;
            errors = tmpErr;
        }

        public static void LogErrors(Error[] errors)
        {
            bool isFirstError = true;
            var sb = new System.Text.StringBuilder();
            foreach (var error in errors)
            {
                if (isFirstError)
                {
                    // Only the first error is checked. If it is a help or version request, nothing
                    // at all is logged, even if other errors follow.
                    if (error.Tag == ErrorType.VersionRequestedError || error.Tag == ErrorType.HelpRequestedError || error.Tag == ErrorType.HelpVerbRequestedError)
                    {
                        // We do not want to report normal parsing issues
                        return;
                    }
                    isFirstError = false;
                }

                if (error is MissingRequiredOptionError m)
                {
                    sb.AppendLine($"Missing required option: {m.NameInfo.NameText}");
                }
                else
                {
                    sb.AppendLine(error.ToString());
                }
            }
            // An empty error array leaves the builder empty, so there is nothing to report.
            if (sb.Length == 0)
            {
                return;
            }
            // The header is inserted after the loop, so it appears only when at least one error
            // line was written.
            sb.Insert(0, "Failed to parse command line arguments! Error(s):" + System.Environment.NewLine);
            FLog.Warn(sb.ToString().Trim());
            System.Console.WriteLine(sb.ToString().Trim());
        }
	}
}

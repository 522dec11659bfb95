// Stand-in for the CommandLine parsing library: the help text, built from the options class's attributes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace CommandLine.Text
{
    public class HelpText
    {
        private List<string> _preOptionsLines = new List<string>();

        private List<string> _optionLines = new List<string>();

        /// <summary>
        /// Lists each option that is not IsHidden with its short name, long name and HelpText.
        /// onError is called to add the errors of the last parse.
        /// </summary>
        public static HelpText AutoBuild(object options, Action<HelpText> onError)
        {
            HelpText help = new HelpText();

            foreach (PropertyInfo property in options.GetType().GetProperties())
            {
                OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
                if (option != null && !option.IsHidden)
                {
                    help._optionLines.Add(("  -" + option.ShortName + ", --" + option.LongName).PadRight(30) + " " + option.HelpText);
                }
            }

            if (onError != null && ((CommandLineOptionsBase)options).ParsingErrors.Count > 0)
            {
                onError(help);
            }

            return (help);
        } // End AutoBuild()

        public static void DefaultParsingErrorsHandler(CommandLineOptionsBase options, HelpText current)
        {
            current._preOptionsLines.Add("ERROR(S):");
            foreach (string error in options.ParsingErrors)
            {
                current._preOptionsLines.Add("  " + error);
            }
            current._preOptionsLines.Add("");
        } // End DefaultParsingErrorsHandler()

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            foreach (string line in _preOptionsLines)
            {
                text.AppendLine(line);
            }
            text.AppendLine("Usage: " + Assembly.GetEntryAssembly().GetName().Name + " [options]");
            foreach (string line in _optionLines)
            {
                text.AppendLine(line);
            }

            return (text.ToString());
        } // End ToString()
    }
}

// Stand-in for the CommandLine parsing library: the parser, which fills an options object by reflection
// over its Option, OptionList, ValueList and HelpOption attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    public class CommandLineParserSettings
    {
        public CommandLineParserSettings(TextWriter helpWriter)
        {
            HelpWriter = helpWriter;
        }

        public TextWriter HelpWriter { get; private set; }
    }

    public class CommandLineParser
    {
        private const string QueryValue = "?";

        private CommandLineParserSettings _settings;

        public CommandLineParser(CommandLineParserSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// -short value or --long value. An option followed by "?" is a query: its short name goes into the query list.
        /// An option the options class does not declare is skipped; a value that follows no option goes to the
        /// ValueList property, where there is one. Returns false, after writing the help text, on --help, /? or an error.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            List<string> queryList = ((CommandLineOptionsBase)options).ShortNameQueryList;
            List<string> errors = ((CommandLineOptionsBase)options).ParsingErrors;
            queryList.Clear();
            errors.Clear();

            if (args.Contains("--help") || args.Contains("/?"))
            {
                writeHelp(options);
                return (false);
            }

            PropertyInfo[] properties = options.GetType().GetProperties();
            for (int index = 0; index < args.Length; index++)
            {
                PropertyInfo property = findOptionProperty(properties, args[index]);
                if (property == null)
                {
                    if (!args[index].StartsWith("-"))
                    {
                        addToValueList(properties, options, args[index]);
                    }
                    continue;
                }

                OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
                string optionNames = "-" + option.ShortName + "/--" + option.LongName;
                bool hasValue = index + 1 < args.Length;

                if (hasValue && args[index + 1] == QueryValue)
                {
                    queryList.Add(option.ShortName);
                    index++;
                }
                else if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(options, true);
                }
                else if (!hasValue)
                {
                    errors.Add(optionNames + " needs a value.");
                }
                else
                {
                    index++;
                    object value = convertValue(property, option, args[index]);
                    if (value == null)
                    {
                        errors.Add(optionNames + ": '" + args[index] + "' is not a valid value.");
                    }
                    else
                    {
                        property.SetValue(options, value);
                    }
                }
            } // End for

            if (errors.Count > 0)
            {
                writeHelp(options);
                return (false);
            }

            return (true);
        } // End ParseArguments()

        private void writeHelp(object options)
        {
            MethodInfo helpMethod = options.GetType().GetMethods().FirstOrDefault(method => method.GetCustomAttribute<HelpOptionAttribute>() != null);
            if (helpMethod != null && _settings.HelpWriter != null)
            {
                _settings.HelpWriter.WriteLine(helpMethod.Invoke(options, null));
            }
        } // End writeHelp()

        private static PropertyInfo findOptionProperty(PropertyInfo[] properties, string arg)
        {
            foreach (PropertyInfo property in properties)
            {
                OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
                if (option != null && (arg == "-" + option.ShortName || arg == "--" + option.LongName))
                {
                    return (property);
                }
            }

            return (null);
        } // End findOptionProperty()

        private static void addToValueList(PropertyInfo[] properties, object options, string value)
        {
            foreach (PropertyInfo property in properties)
            {
                ValueListAttribute valueList = property.GetCustomAttribute<ValueListAttribute>();
                if (valueList != null)
                {
                    if (property.GetValue(options) == null)
                    {
                        property.SetValue(options, Activator.CreateInstance(valueList.ConcreteType));
                    }
                    ((IList)property.GetValue(options)).Add(value);
                }
            }
        } // End addToValueList()

        /// <summary>
        /// Converts to string, int (or int?), an enum by member name ignoring case, or a list split on the OptionList separator.
        /// Returns null where the value does not convert.
        /// </summary>
        private static object convertValue(PropertyInfo property, OptionAttribute option, string value)
        {
            Type targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            OptionListAttribute optionList = option as OptionListAttribute;

            if (optionList != null)
            {
                return (value.Split(optionList.Separator).ToList());
            }
            if (targetType == typeof(string))
            {
                return (value);
            }
            if (targetType == typeof(int))
            {
                int intValue;
                return (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue) ? intValue : null);
            }
            if (targetType.IsEnum)
            {
                string memberName = Enum.GetNames(targetType).FirstOrDefault(name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase));
                return (memberName != null ? Enum.Parse(targetType, memberName) : null);
            }

            return (null);
        } // End convertValue()
    }
}

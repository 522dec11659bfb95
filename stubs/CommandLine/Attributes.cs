// Stand-in for the CommandLine parsing library (an old CommandLineParser 1.9 style API with the maker's
// additions IsHwSetting, IsHidden and short names of several characters): the attributes that mark options.
using System;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; private set; }

        public string LongName { get; private set; }

        public bool Required { get; set; }

        public string HelpText { get; set; }

        // The option changes a setting of the hardware.
        public bool IsHwSetting { get; set; }

        // The option is left out of the help text.
        public bool IsHidden { get; set; }
    }

    /// <summary>
    /// An option whose value is split on Separator into a list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionListAttribute : OptionAttribute
    {
        public OptionListAttribute(string shortName, string longName)
            : base(shortName, longName)
        {
        }

        public char Separator { get; set; }
    }

    /// <summary>
    /// The property that collects the values that follow no option, as a new instance of concreteType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ValueListAttribute : Attribute
    {
        public ValueListAttribute(Type concreteType)
        {
            ConcreteType = concreteType;
        }

        public Type ConcreteType { get; private set; }
    }

    /// <summary>
    /// The method that returns the help text, written on --help or /? and after a parsing error.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }
}

// Stand-in for the CLAP package (not served here): the verbs and parameters a parser finds on its
// target types. Own code written from the callers in ULayer and LayerInfo.
namespace CLAP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// A verb: a method of a target type marked with <see cref="VerbAttribute"/>.
    /// </summary>
    public class Method
    {
        internal Method(Type type, MethodInfo methodInfo)
        {
            Type = type;
            MethodInfo = methodInfo;
            Verb = methodInfo.GetCustomAttribute<VerbAttribute>(true);
            Names = new[] { methodInfo.Name.ToLowerInvariant() };
            Parameters = methodInfo.GetParameters().Select(p => new Parameter(p)).ToArray();
        }

        public IEnumerable<string> Names { get; }

        internal Type Type { get; }

        internal MethodInfo MethodInfo { get; }

        internal VerbAttribute Verb { get; }

        internal Parameter[] Parameters { get; }
    }

    /// <summary>
    /// A verb's parameter, named after the method parameter and its aliases.
    /// </summary>
    public class Parameter
    {
        internal Parameter(ParameterInfo info)
        {
            Info = info;
            Attribute = info.GetCustomAttribute<ParameterAttribute>() ?? new ParameterAttribute();
            Names = new[] { info.Name }
                .Concat((Attribute.Aliases ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()))
                .ToArray();
        }

        public IEnumerable<string> Names { get; }

        internal ParameterInfo Info { get; }

        internal ParameterAttribute Attribute { get; }
    }

    /// <summary>
    /// An operator error on the command line: unknown verb or parameter, or a value that does not convert.
    /// </summary>
    public class CommandLineParserException : Exception
    {
        public CommandLineParserException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}

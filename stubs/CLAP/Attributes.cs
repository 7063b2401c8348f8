// Stand-in for the CLAP package (not served here): the attributes ULayer and LayerInfo put on
// their command targets. Own code written from those callers.
namespace CLAP
{
    using System;

    /// <summary>
    /// Marks a public method of a target as a verb; the verb is named after the method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class VerbAttribute : Attribute
    {
        public string Description { get; set; }

        /// <summary>
        /// The verb run when the command line names none.
        /// </summary>
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Describes a verb's parameter, given on the command line as -name=value, -name:value or /name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class ParameterAttribute : Attribute
    {
        public bool Required { get; set; }

        /// <summary>
        /// Other names of the parameter, separated by commas.
        /// </summary>
        public string Aliases { get; set; }

        /// <summary>
        /// The value used when the command line does not give the parameter.
        /// </summary>
        public object Default { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Marks a method of a target, taking a <see cref="Interception.PreVerbExecutionContext"/>, that runs
    /// before each of the target's verbs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PreVerbExecutionAttribute : Attribute
    {
    }
}

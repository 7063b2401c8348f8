// Stand-in for the CLAP package (not served here): what a [PreVerbExecution] method is handed.
// Own code written from LayerInfo's Commands.BeforeCommand.
namespace CLAP.Interception
{
    using System.Collections.Generic;

    public class PreVerbExecutionContext
    {
        internal PreVerbExecutionContext(Method method, IEnumerable<ParameterAndValue> parameters)
        {
            Method = method;
            Parameters = parameters;
        }

        /// <summary>
        /// The verb about to run.
        /// </summary>
        public Method Method { get; }

        /// <summary>
        /// Each of the verb's parameters with the value it will be called with.
        /// </summary>
        public IEnumerable<ParameterAndValue> Parameters { get; }
    }

    public class ParameterAndValue
    {
        internal ParameterAndValue(Parameter parameter, object value)
        {
            Parameter = parameter;
            Value = value;
        }

        public Parameter Parameter { get; }

        public object Value { get; }
    }
}

// Stand-in for the CLAP command-line parser package, which no registry here serves. Own code
// written from its callers in ULayer (CmdLine/Runner.cs, CmdLine/Targets) and LayerInfo (App.cs,
// Commands.cs), with only what they use.
namespace CLAP
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Text;

    using Interception;
    using Validation;

    /// <summary>
    /// Parses "group.verb -name=value -name:value /switch" over several target types and runs the verb
    /// on the matching target. The group is the target type's name; it may be left out where the verb
    /// name alone is unique.
    /// </summary>
    public class Parser
    {
        private static readonly char[] ParameterPrefixes = { '-', '/' };

        private static readonly char[] ValueSeparators = { '=', ':' };

        private readonly bool _grouped;

        private readonly Method[] _verbs;

        public Parser(params Type[] targetTypes)
            : this(true, targetTypes)
        {
        }

        internal Parser(bool grouped, params Type[] targetTypes)
        {
            _grouped = grouped;
            _verbs = targetTypes
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .Where(m => m.IsDefined(typeof(VerbAttribute), true))
                    .Select(m => new Method(t, m)))
                .ToArray();
        }

        public ParserRegistration Register { get; } = new ParserRegistration();

        /// <summary>
        /// Parses the arguments and runs the verb they name on the target of its type (targets may
        /// hold nulls). A failure goes to the registered error handler, or is thrown where there is
        /// none or the handler asks to rethrow it.
        /// </summary>
        /// <returns>0 once the verb or the help handler has run, 1 after a handled failure.</returns>
        public int RunTargets(string[] args, params object[] targets)
        {
            try
            {
                Execute(args, targets);
                return 0;
            }
            catch (Exception e)
            {
                var context = new ExceptionContext(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                context.ReThrow = Register.OnError == null;
                Register.OnError?.Invoke(context);
                if (context.ReThrow)
                {
                    ExceptionDispatchInfo.Capture(context.Exception).Throw();
                }

                return 1;
            }
        }

        /// <summary>
        /// One line per verb with its description, then one per parameter, then the global parameters.
        /// </summary>
        public string GetHelpString()
        {
            var help = new StringBuilder();
            foreach (var verb in _verbs)
            {
                help.AppendLine(string.Format(" {0}{1}  {2}", VerbName(verb), verb.Verb.IsDefault ? " (default)" : string.Empty, verb.Verb.Description).TrimEnd());
                foreach (var parameter in verb.Parameters)
                {
                    var type = parameter.Info.ParameterType;
                    help.AppendLine(string.Format("    -{0} ({1}{2}{3})  {4}",
                        string.Join(" -", parameter.Names),
                        (Nullable.GetUnderlyingType(type) ?? type).Name,
                        parameter.Attribute.Required ? ", required" : string.Empty,
                        parameter.Attribute.Default != null ? ", default " + parameter.Attribute.Default : string.Empty,
                        parameter.Attribute.Description).TrimEnd());
                }
            }

            foreach (var global in Register.GlobalParameters)
            {
                help.AppendLine(string.Format(" -{0}  {1}", global.Key, global.Value.Description));
            }

            return help.ToString();
        }

        private void Execute(string[] args, object[] targets)
        {
            bool hasVerb = args.Length > 0 && args[0].IndexOfAny(ParameterPrefixes) != 0;
            var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args.Skip(hasVerb ? 1 : 0))
            {
                if (arg.IndexOfAny(ParameterPrefixes) != 0)
                {
                    throw new CommandLineParserException(string.Format("Unexpected argument '{0}'.", arg));
                }

                // a switch (/name) has no value
                int split = arg.IndexOfAny(ValueSeparators);
                given[split < 0 ? arg.Substring(1) : arg.Substring(1, split - 1)] = split < 0 ? null : arg.Substring(split + 1);
            }

            if (Register.OnHelp != null && given.Keys.Any(k => Register.HelpNames.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                Register.OnHelp(GetHelpString());
                return;
            }

            foreach (var global in Register.GlobalParameters)
            {
                if (given.Remove(global.Key))
                {
                    global.Value.Action();
                }
            }

            var verb = FindVerb(hasVerb ? args[0] : null);
            var unknown = given.Keys.FirstOrDefault(k => !verb.Parameters.Any(p => p.Names.Contains(k, StringComparer.OrdinalIgnoreCase)));
            if (unknown != null)
            {
                throw new CommandLineParserException(string.Format("Unknown parameter '{0}' of verb '{1}'.", unknown, VerbName(verb)));
            }

            var values = verb.Parameters.Select(p => new ParameterAndValue(p, Bind(p, given))).ToArray();
            var target = targets.FirstOrDefault(verb.Type.IsInstanceOfType);
            if (target == null && !verb.MethodInfo.IsStatic)
            {
                throw new CommandLineParserException(string.Format("No target for verb '{0}'.", VerbName(verb)));
            }

            var context = new PreVerbExecutionContext(verb, values);
            foreach (var preVerb in verb.Type.GetMethods().Where(m => m.IsDefined(typeof(PreVerbExecutionAttribute), true)))
            {
                preVerb.Invoke(preVerb.IsStatic ? null : target, new object[] { context });
            }

            verb.MethodInfo.Invoke(target, values.Select(v => v.Value).ToArray());
        }

        private Method FindVerb(string verbArg)
        {
            var matches = _verbs.Where(v => v.Verb.IsDefault).ToList();
            if (verbArg != null)
            {
                int dot = verbArg.IndexOf('.');
                string group = dot < 0 ? null : verbArg.Substring(0, dot);
                string name = verbArg.Substring(dot + 1);
                matches = _verbs.Where(v => (group == null || string.Equals(v.Type.Name, group, StringComparison.OrdinalIgnoreCase))
                    && v.Names.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
            }

            if (matches.Count != 1)
            {
                throw new CommandLineParserException(verbArg == null
                    ? "No verb given."
                    : string.Format("{0} verb '{1}'.", matches.Count == 0 ? "Unknown" : "Ambiguous", verbArg));
            }

            return matches[0];
        }

        private string VerbName(Method verb)
        {
            return (_grouped ? verb.Type.Name.ToLowerInvariant() + "." : string.Empty) + verb.Names.First();
        }

        private static object Bind(Parameter parameter, Dictionary<string, string> given)
        {
            var type = parameter.Info.ParameterType;
            string name = parameter.Names.FirstOrDefault(given.ContainsKey);
            if (name == null)
            {
                if (parameter.Attribute.Required)
                {
                    throw new ValidationException(string.Format("Missing required parameter '{0}'.", parameter.Names.First()));
                }

                return parameter.Attribute.Default ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            }

            string value = given[name];
            if (value == null && (Nullable.GetUnderlyingType(type) ?? type) != typeof(bool))
            {
                throw new CommandLineParserException(string.Format("Parameter '{0}' needs a value.", name));
            }

            try
            {
                return value == null ? true : ConvertValue(value, type);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                throw new CommandLineParserException(string.Format("Parameter '{0}': '{1}' is not a valid {2}.", name, value, type.Name), e);
            }
        }

        /// <summary>
        /// Converts a value to a number, enum (by name or number, any case), bool, string, a
        /// nullable of these, or an array of these separated by commas.
        /// </summary>
        private static object ConvertValue(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsArray)
            {
                var items = value.Split(',');
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    array.SetValue(ConvertValue(items[i], type.GetElementType()), i);
                }

                return array;
            }

            return type.IsEnum ? Enum.Parse(type, value, true) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A parser over one target type, whose verbs are named without a group.
    /// </summary>
    public class Parser<T> : Parser
    {
        public Parser()
            : base(false, typeof(T))
        {
        }

        public int Run(string[] args, T target)
        {
            return RunTargets(args, target);
        }
    }

    /// <summary>
    /// The handlers a caller registers on a parser.
    /// </summary>
    public class ParserRegistration
    {
        internal Action<ExceptionContext> OnError { get; private set; }

        internal Action<string> OnHelp { get; private set; }

        internal string[] HelpNames { get; private set; }

        internal Dictionary<string, (Action Action, string Description)> GlobalParameters { get; } =
            new Dictionary<string, (Action Action, string Description)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Receives every failure of a run, the verb's own exceptions included.
        /// </summary>
        public void ErrorHandler(Action<ExceptionContext> handler)
        {
            OnError = handler;
        }

        /// <summary>
        /// Receives the help text when one of the comma-separated names is given as a parameter; the
        /// verb then does not run.
        /// </summary>
        public void HelpHandler(string names, Action<string> handler)
        {
            HelpNames = names.Split(',');
            OnHelp = handler;
        }

        /// <summary>
        /// A switch any verb accepts; the action runs before the verb.
        /// </summary>
        public void ParameterHandler(string name, Action action, string description)
        {
            GlobalParameters[name] = (action, description);
        }
    }

    public class ExceptionContext
    {
        internal ExceptionContext(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        /// <summary>
        /// Whether the parser throws the exception on after the handler; false unless the handler sets it.
        /// </summary>
        public bool ReThrow { get; set; }
    }
}

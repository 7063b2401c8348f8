namespace Ralrelia.Guest.LayeringService.CmdLine
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;

    using CLAP;
    using Castle.MicroKernel.Registration;
    using Component = Castle.MicroKernel.Registration.Component;
    using Castle.Windsor;
    using Uni.Core.Base;
    using Uni.Core.Base.Extensions;
    using Uni.Core.Handlers.Exceptions;

    using Targets;
    using log4net;

    /// <summary>
    /// Any magic argument makes non-browsable targets visible and enables the debug parameter, so
    /// the presence of one is the only switch.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Runner
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly string[] ArgPrefixes =
        {
            string.Empty, // normal dashes
            "-", // dos style
            "/", // windows style
        };

        /// <summary>
        /// Case-insensitive and expanded with every prefix, so "sesame", "-SESAME" and "/Sesame"
        /// all match.
        /// </summary>
        public static readonly HashSet<string> MagicArgs = CreateArgSet(
            "sesame",
            "OpenSesame",
            "shazam",
            "abracadabra",
            "alakazam",
            "BibbidiBobbidiBoo",
            "SimSalaBim",
            "SimSimSalaBim",
            "ByThePowerOfGrayskull",
            "Alohomora",
            "Supercalifragilisticexpialidocious",
            "TingTangWallaWallaBingBang",
            "AllaPeanutButterSandwiches");

        public static readonly string[] HelpArgs =
        {
            "?",
            "h",
            "help",
        };

        /// <summary>
        /// Expands to "?", "-?", "/?", "h", "-h", "/h", "help", "-help", "/help", in any case.
        /// </summary>
        public static readonly HashSet<string> HelpCommands = CreateArgSet(HelpArgs);

        private readonly string[] _cmdArgs;

        private readonly IWindsorContainer _container;

        private readonly Dictionary<string, Type> _cmdTargets = new Dictionary<string, Type>(StringComparer.CurrentCultureIgnoreCase);

        private readonly Parser _parser;

        private bool _debugMode;

        public Runner(IWindsorContainer container, string[] args)
        {
            _container = container;

            // Magic arguments are removed before parsing, so the parser never sees them as unknown
            // arguments.
            _cmdArgs = args.Where(a => !MagicArgs.Contains(a)).ToArray();
            // Any removal counts, so one or several magic arguments give the same result.
            bool hasMagicArg = _cmdArgs.Length != args.Length;

            // find all command target classes in this assembly, non-browsable commands will only
            // be found if we were called with a magic argument (i.e. "sesame")
            var componentRegistration = Classes.FromThisAssembly()
                .Where(Component.IsInSameNamespaceAs<Dev>()) // only find classes in command targets namespace
                .Configure(c => _cmdTargets.Add(c.Implementation.Name, c.Implementation)); // keep cmd class name mapping

            // Without a magic argument, only targets marked Browsable(true) are registered; those
            // without the attribute are left out as well.
            if (!hasMagicArg)
            {
                // only include targets that are marked as Browsable, this keeps unsupported functions from showing
                // up in the help output
                componentRegistration = componentRegistration.If(Component.HasAttribute<BrowsableAttribute>(a => a.Browsable));
            }

            // register command targets
            container.Register(componentRegistration);

            // build command line parser
            _parser = new Parser(_cmdTargets.Select(i => i.Value).ToArray());
            // The map of target names is filled by the Configure callback while Register runs, so
            // the parser must be built after registration. Two target classes whose names differ
            // only in case would make Add throw.
            _parser.Register.ErrorHandler(ErrorHandler);
            _parser.Register.HelpHandler(HelpArgs.ToStringWithSeparator(","), DisplayCmdLineHelp);

            if (hasMagicArg)
            {
                // max verbosity
                _parser.Register.ParameterHandler("debug", () => _debugMode = true, "Enables more detailed error messages");
            }
        }

        public int Run()
        {
            // early exit for help
            if (_cmdArgs.Length == 0 || HelpCommands.Contains(_cmdArgs[0]))
            {
                DisplayCmdLineHelp(_parser.GetHelpString());
                return 0;
            }

            // resolve the target verb instances for this command
            string cmdGroup = _cmdArgs[0].Split(new[] { '.' }, 2)[0]; // grab the group name from first arg

            var cmdVerbs = _cmdTargets.Select(i =>
            {
                // "App.Deliver" gives the group "App"; with no dot the whole argument is the
                // group. Matching ignores case.
                if (!_cmdTargets.Comparer.Equals(i.Key, cmdGroup))
                {
                    // Targets outside the requested group stay null, so only one class is resolved
                    // from the container. The array has one slot per target, in the same order the
                    // parser was built with.
                    return null;
                }

                return _container.Resolve(i.Value); // any matching class gets resolved
            }).ToArray();

            return _parser.RunTargets(_cmdArgs, cmdVerbs);
        }

        private void ErrorHandler(ExceptionContext context)
        {
            // output funky error message
            var appError = context.Exception as ApplicationErrorException;
            Console.ForegroundColor = ConsoleColor.Red;
            if (appError != null)
            {
                // Application errors print their own formatted message and details instead of the
                // raw exception.
                Console.WriteLine("{0:M}\n{0:D}", appError.GetError());
            }
            else
            {
                // The full exception, including its stack trace, is shown only in debug mode;
                // otherwise only the message.
                Console.Error.WriteLine(_debugMode ? context.Exception : (object)context.Exception.Message);
            }
            // Reset the color so later output is not printed in red.
            Console.ResetColor();

            // log the error
            Log.Error(context.Exception);

            // Bad arguments are followed by the usage text, so the operator sees the valid
            // commands.
            if (context.Exception is CommandLineParserException)
            {
                // operator error (bad cmd line args) needs special handling
                DisplayCmdLineHelp(_parser.GetHelpString());
            }
        }

        public static void DisplayCmdLineHelp(string clapHelp)
        {
            Console.WriteLine("Usage:");
            Console.WriteLine(clapHelp);
        }

        /// <summary>
        /// Creates a command args set by joining arg prefixes and args,
        /// this is a case insensitive hash set (see comparer)
        /// </summary>
        private static HashSet<string> CreateArgSet(params string[] args)
        {
            // Every arg is joined with every prefix: three args give nine entries.
            return new HashSet<string>(
                args.SelectMany(a => ArgPrefixes.Select(p => p + a)),
                StringComparer.InvariantCultureIgnoreCase);
        }
    }
}

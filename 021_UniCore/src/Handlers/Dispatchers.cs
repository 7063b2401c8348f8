using System;
using System.Reflection;
using log4net;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Handlers.Interfaces;
using Uni.Core.Lifecycle;
using Uni.Core.Resources;

namespace Uni.Core.Handlers
{
    public class CommandDispatcher : ICommandDispatcher
    {
        private readonly ICommandHandlerFactory _factory;
        private readonly IHandlerHelper _helper;

        public CommandDispatcher(ICommandHandlerFactory factory, IHandlerHelper helper)
        {
            _factory = factory;
            _helper = helper;
        }

        public TResult Dispatch<TCommand, TResult>(TCommand command) where TResult : ResultBase, new()
        {
            // The command type's name labels the log entry if handling fails.
            return _helper.Execute(typeof(TCommand).Name, () =>
            {
                // The scoped handler is released when the using block ends, including when Handle
                // throws. Any exception from creating or handling becomes an error result in the
                // helper.
                using (var handler = _factory.ScopeResultOf(f => f.Create<TCommand, TResult>()))
                {
                    return handler.Value.Handle(command);
                }
            });
        }
    }

    public class QueryDispatcher : IQueryDispatcher
    {
        private readonly IQueryHandlerFactory _factory;
        private readonly IHandlerHelper _helper;

        public QueryDispatcher(IQueryHandlerFactory factory, IHandlerHelper helper)
        {
            _factory = factory;
            _helper = helper;
        }

        public TResult Dispatch<TQuery, TResult>(TQuery query) where TResult : ResultBase, new()
        {
            return _helper.Execute(typeof(TQuery).Name, () =>
            {
                // Same scoping as for commands. Query failures also come back as a result with
                // Error set, never as an exception.
                using (var handler = _factory.ScopeResultOf(f => f.Create<TQuery, TResult>()))
                {
                    return handler.Value.Handle(query);
                }
            });
        }
    }

    public class SystemErrorTranslator : ISystemErrorTranslator
    {
        /// <summary>
        /// An application error is kept; anything else becomes a generic failure.
        /// </summary>
        public ApplicationError Translate(Exception exception)
        {
            // A null exception, or a GetError that returns null, also falls through to the generic
            // failure.
            return (exception as ApplicationErrorException)?.GetError()
                   ?? GlobalizedErrorException.Create(ErrorMessageId.GenericFailure, new UnexpectedFailureCategory(), exception).GetError();
        }
    }

    public class HandlerHelper : IHandlerHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ISystemErrorTranslator _translator;

        public HandlerHelper(ISystemErrorTranslator translator)
        {
            _translator = translator;
        }

        public TResult Execute<TResult>(string name, Func<TResult> handle) where TResult : ResultBase, new()
        {
            try
            {
                // Every exception is caught here, so callers get a TResult with Error set instead
                // of a throw. Its other members keep their defaults.
                return handle();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Handling {0} failed: {1}", name, e);
                return new TResult { Error = _translator.Translate(e) };
            }
        }
    }
}

using System;
using Uni.Core.Contract.Results;
using Uni.Core.Lifecycle;

namespace Uni.Core.Handlers.Interfaces
{
    /// <summary>
    /// Marks command and query handlers, so that an installer can register them all.
    /// </summary>
    public interface IHandler
    {
    }

    public interface ICommandHandler<in TCommand, out TResult> : IHandler
    {
        TResult Handle(TCommand command);
    }

    public interface IQueryHandler<in TQuery, out TResult> : IHandler
    {
        TResult Handle(TQuery query);
    }

    /// <summary>
    /// Typed factory of the handlers.
    /// </summary>
    public interface ICommandHandlerFactory : IRelease
    {
        ICommandHandler<TCommand, TResult> Create<TCommand, TResult>();
    }

    public interface IQueryHandlerFactory : IRelease
    {
        IQueryHandler<TQuery, TResult> Create<TQuery, TResult>();
    }

    /// <summary>
    /// Hands a command to its handler; a failure comes back as the result's Error.
    /// </summary>
    public interface ICommandDispatcher
    {
        TResult Dispatch<TCommand, TResult>(TCommand command) where TResult : ResultBase, new();
    }

    public interface IQueryDispatcher
    {
        TResult Dispatch<TQuery, TResult>(TQuery query) where TResult : ResultBase, new();
    }

    /// <summary>
    /// Turns any exception into the ApplicationError a caller is shown.
    /// </summary>
    public interface ISystemErrorTranslator
    {
        ApplicationError Translate(Exception exception);
    }

    public interface IHandlerHelper
    {
        /// <summary>
        /// Runs the handling; an exception is logged and answered as a result with its error.
        /// </summary>
        TResult Execute<TResult>(string name, Func<TResult> handle) where TResult : ResultBase, new();
    }
}

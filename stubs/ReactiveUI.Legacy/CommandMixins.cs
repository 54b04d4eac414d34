/*
 * Stand-in for the command form of InvokeCommand that older ReactiveUI code calls on the command
 * itself: command.InvokeCommand(source) runs the command with each value of the source.
 */
using System;

namespace ReactiveUI
{
    public static class CommandMixins
    {
        public static IDisposable InvokeCommand<TParam, TResult>(this ReactiveCommand<TParam, TResult> command, IObservable<TParam> source)
        {
            return source.InvokeCommand(command);
        }
    }
}

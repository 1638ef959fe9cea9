/*
 * Adapts the callback-based IProtocol.RunCommandList to Task-based calls. RunCommandList wraps a
 * completion callback around a TaskCompletionSource. The task then faults with the context's Ex or
 * completes with the context itself. SendAndReceive uses this with a single-step command list.
 * That list sends one command, records the expected response into a private context and returns
 * the response after the task completes.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Devices.Common.Protocol;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Protocol.Message;
using Devices.Common.Protocol.Command;
using Devices.Communication.Toolkit;

namespace Devices.Communication.Protocol
{
    public static class TaskProtocolExtensions
    {
        /// <summary>
        /// Context for the single-exchange list. Its getters go through Throws, so reading any of
        /// them after Ex is set raises a ToolkitException.
        /// </summary>
        private class OnerContext<MsgT> :  ToolkitResult where MsgT : ProtocolMessage
        {
            private ProtocolCommand _Command;
            public  ProtocolCommand Command
            {
                get { return Throws(_Command); }
                internal set { _Command = value; }
            }

            private MsgT _Response;
            public MsgT Response
            {
                get { return Throws(_Response); }
                internal set { _Response = value; }
            }

            private TimeSpan? _Timeout;
            public  TimeSpan? Timeout
            {
                get { return Throws(_Timeout); }
                internal set { _Timeout = value; }
            }
        }

        /// <summary>
        /// Yields exactly one exchange. A fresh MsgT is its expected-message prototype, and the
        /// command lambda ignores its argument and returns the context's command. On the expected
        /// result, the received message is stored in context.Response.
        /// </summary>
        private static IEnumerator<IAtomicEvent> Oner<MsgT>(OnerContext<MsgT> context) where MsgT : ProtocolMessage, new()
        {
            yield return new AtomicExchange<MsgT>(new MsgT())
            {
                Command = (any) => context.Command,
                OnExpectedResult = (cr, msg) => context.Response = msg,
                Timeout = context.Timeout,
            };
        }

        public static async Task<M> SendAndReceive<M>(this IProtocol protocol, ProtocolCommand command, TimeSpan? timeout) where M : ProtocolMessage, new()
        {
            // No match predicate is passed. The awaited context is returned only on success,
            // because a set Ex faults the task first.
            return (await TaskProtocolExtensions.RunCommandList(protocol, Oner<M>, new OnerContext<M>() { Command = command, Timeout = timeout }, null)).Response;
        }

        public static Task<TContext> RunCommandList<TContext>(this IProtocol protocol, CommandListDelegate<TContext> cld, TContext context, Func<ProtocolMessage, bool> fnIsMatch) where TContext : ToolkitResult
        {
            var tcs = new TaskCompletionSource<TContext>();
            Action<TContext> oner = (ctx) => 
            {
                if(ctx.Ex != null)
                {
                    // Completion goes through Task.Run, so the awaiting code's continuations do
                    // not run inside the protocol's callback. The return keeps a failed context
                    // from also being set as a result.
                    Task.Run(() => tcs.TrySetException(ctx.Ex));
                    return;
                }

                Task.Run(() => tcs.TrySetResult(ctx));
            };
            // The returned task completes only when the protocol invokes the callback. If it never
            // does, the task never finishes.
            protocol.RunCommandList(cld, context, fnIsMatch, oner);
            return tcs.Task;
        }
    }
}

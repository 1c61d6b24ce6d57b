/*
 * Holds empty implementations of the four marker interfaces, and a mailbox that shows posted
 * notifications one at a time with a pause after each.
 */
using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace FileQuickie
{
    /// <summary>The implementations n.z.DependenciesImplementation holds, and the notification mailbox.</summary>
    public static class DependenciesImplementation
    {
        internal sealed class ajn : Dependencies.IED25519 { }
        internal sealed class ajo : Dependencies.IMD5 { }
        internal sealed class ajp : Dependencies.IAES { }
        internal sealed class akp : Dependencies.IZip { }

        /// <summary>Hands each posted notification to show, in order, leaving at least delaySeconds between two.</summary>
        public static FSharpMailboxProcessor<T> notificationProcessor<T>(FSharpFunc<T, Unit> show, double delaySeconds) =>
            FSharpMailboxProcessor<T>.Start(FuncConvert.FromFunc<FSharpMailboxProcessor<T>, FSharpAsync<Unit>>(inbox => loop(inbox, show, delaySeconds)), null);

        /// <summary>
        /// Each turn waits for one message, shows it, sleeps delaySeconds (1.5 gives 1500 ms, with
        /// fractions of a millisecond dropped), then recurses, so messages posted meanwhile wait in
        /// the queue.
        /// </summary>
        static FSharpAsync<Unit> loop<T>(FSharpMailboxProcessor<T> inbox, FSharpFunc<T, Unit> show, double delaySeconds)
        {
            var async = ExtraTopLevelOperators.DefaultAsyncBuilder;
            return async.Bind(inbox.Receive(null), FuncConvert.FromFunc<T, FSharpAsync<Unit>>(n =>
            {
                show.Invoke(n);
                return async.Bind(FSharpAsync.Sleep((int)(delaySeconds * 1000)), FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => loop(inbox, show, delaySeconds)));
            }));
        }
    }
}

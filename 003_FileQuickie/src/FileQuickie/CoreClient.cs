/*
 * Turns an init/update pair into a running client. The constructor runs init on the caller's
 * thread, then starts a background thread named core that takes messages from a blocking queue one
 * at a time. Dispatch only adds to the queue, so update, the Model setter and Events subscribers
 * all run on that one thread, and each step's commands run there after its event. Dispose stops
 * new messages and hands the model to the dispose function.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace FileQuickie
{
    public static class CoreClient
    {
        /// <summary>
        /// Runs an Elmish-style program: init, then every dispatched message in order through update on
        /// one thread, each step's commands run with dispatch, and (old, new, message) published on Events.
        /// </summary>
        public static CoreTypes.ICoreClient<TModel, TMsg> createCoreClient<TDeps, TModel, TMsg>(TDeps deps,
            FSharpFunc<TDeps, Tuple<TModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>> init,
            FSharpFunc<TMsg, FSharpFunc<TModel, Tuple<TModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>>> update,
            FSharpFunc<TModel, Unit> dispose) => new Client<TDeps, TModel, TMsg>(deps, init, update, dispose);

        sealed class Client<TDeps, TModel, TMsg> : CoreTypes.ICoreClient<TModel, TMsg>
        {
            /// <summary>
            /// Queue between Dispatch, which any thread may call, and the core thread, which alone
            /// takes from it.
            /// </summary>
            readonly BlockingCollection<TMsg> inbox = new();
            readonly FSharpEvent<Tuple<TModel, TModel, TMsg>> events = new();
            readonly FSharpFunc<TMsg, Unit> dispatch;
            readonly FSharpFunc<TModel, Unit> dispose;
            int disposed;

            public TModel Model { get; private set; }
            public IObservable<Tuple<TModel, TModel, TMsg>> Events => events.Publish;
            /// <summary>
            /// Once Dispose has completed adding, later messages are dropped without notice.
            /// </summary>
            public void Dispatch(TMsg msg) { if (!inbox.IsAddingCompleted) inbox.Add(msg); }

            internal Client(TDeps deps, FSharpFunc<TDeps, Tuple<TModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>> init,
                FSharpFunc<TMsg, FSharpFunc<TModel, Tuple<TModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>>> update, FSharpFunc<TModel, Unit> dispose)
            {
                this.dispose = dispose;
                // Commands get this wrapper, so a message they dispatch is queued and handled
                // after the current step, never inside it.
                dispatch = FuncConvert.FromAction<TMsg>(Dispatch);
                // init runs here, before the thread starts, so Model is already set when the first
                // message is handled.
                var (model, cmd) = init.Invoke(deps);
                Model = model;
                new Thread(() =>
                {
                    foreach (var msg in inbox.GetConsumingEnumerable())
                    {
                        var old = Model;
                        try
                        {
                            // If update throws, Model keeps the old value, no event fires and no
                            // command runs; the loop goes on with the next message.
                            var (next, cmds) = FSharpFunc<TMsg, TModel>.InvokeFast(update, msg, old);
                            Model = next;
                            events.Trigger(Tuple.Create(old, next, msg));
                            Run(cmds);
                        }
                        catch (Exception e) { Console.WriteLine($"Update failed on {msg}: {e}"); }
                    }
                }) { IsBackground = true, Name = "core" }.Start();
                // init's commands run on the constructor's thread after the loop has started, so
                // anything they dispatch is consumed right away.
                Run(cmd);
            }

            void Run(FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>> cmds)
            {
                // Commands run in list order; one that throws is printed and the rest still run.
                foreach (var sub in cmds)
                    try { sub.Invoke(dispatch); } catch (Exception e) { Console.WriteLine($"Command failed: {e}"); }
            }

            public void Dispose()
            {
                // Only the first call gets past here; later calls return at once.
                if (Interlocked.Exchange(ref disposed, 1) == 1) return;
                // The loop still handles messages already queued and ends once the queue is empty.
                inbox.CompleteAdding();
                dispose.Invoke(Model);
            }
        }
    }
}

/*
 * Holds process-wide core state in static fields: the current model, null until assigned, tick and
 * event callbacks, tick and error events, the client, and a mailbox processor of string-tagged
 * actions. The static constructor runs before first use, attaches handlers to two exception events
 * and then starts the processor.
 */
using System;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Control;
using Shared;
using static FileQuickie.CoreTypes;

namespace FileQuickie.Startup
{
  internal static class CoreState
  {
    /// <summary>
    /// Stays null until a model is first assigned, so readers must handle the null case.
    /// </summary>
    static internal CoreModel? state = null;
    static internal FSharpFunc<CoreMsg, Unit> onTick = FileQuickie.CoreState.ao.awk;
    static internal readonly FSharpEvent<Tuple<CoreModel, CoreModel, CoreMsg>> tickEvent = new FSharpEvent<Tuple<CoreModel, CoreModel, CoreMsg>>();
    static internal readonly FSharpEvent<Tuple<CoreModel, Exception>> errorEvent = new FSharpEvent<Tuple<CoreModel, Exception>>();
    static internal readonly ICoreClient<CoreModel, CoreMsg> client = new FileQuickie.CoreState.ap();
    static internal FSharpFunc<EventType, Unit> onEventTick = FileQuickie.CoreState.ar.awm;
    static internal readonly AppDomain app = AppDomain.CurrentDomain;
    static internal readonly FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> processor;

    internal static int onEventTickNextRequestId = 0;

    static CoreState()
    {
      CommonExtensions.AddToObservable<UnhandledExceptionEventArgs>(
        RuntimeHelpers.CreateEvent<UnhandledExceptionEventHandler, UnhandledExceptionEventArgs>(
          FileQuickie.CoreState.at.awn,
          FileQuickie.CoreState.au.awo,
          FileQuickie.CoreState.aw.awp),
        FileQuickie.CoreState.az.aws);

      CommonExtensions.AddToObservable<UnobservedTaskExceptionEventArgs>(
        RuntimeHelpers.CreateEvent<EventHandler<UnobservedTaskExceptionEventArgs>, UnobservedTaskExceptionEventArgs>(
          FileQuickie.CoreState.ba.awt,
          FileQuickie.CoreState.bb.awu,
          FileQuickie.CoreState.bd.awv),
        FileQuickie.CoreState.bg.awy);

      // Started last, after both exception subscriptions are attached; the null argument selects
      // the default cancellation token.
      processor = FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>>.Start(FileQuickie.CoreState.bn.awz, null);
    }
  }
}

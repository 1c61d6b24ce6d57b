// TEMPORARY: the public API of CoreState that 002_Service calls, until CoreState.cs joins the Compile list.
// Drop this file (and its Compile line) then. init gives a model with no server, peers or commands.
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Cmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<FileQuickie.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace FileQuickie
{
    public static partial class CoreState
    {
        public static Tuple<CoreTypes.CoreModel, Cmd> init(CoreTypes.Dependencies dependencies)
        {
            var vfs = new Dependencies.VFS("AlbeVex", FuncConvert.FromFunc<Dependencies.VFS, string, bool, FSharpAsync<Unit>>((_, _, _) => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero()));
            vfs.AddMountNormalizedPath("/8ddcca43-3362-48cb-b076-bdd604e05722", "/My Devices");
            vfs.AddMountNormalizedPath("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", "/Shared With Me");
            var model = new CoreTypes.CoreModel(new CoreTypes.KeyPair(new byte[32], "", null, ""), MapModule.Empty<string, CoreTypes.Peer>(),
                MapModule.Empty<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>>(), BridgeConnectionState.InitialState, null,
                dependencies, dependencies.GenerateName.Invoke(null), SetModule.Empty<string>(), null, MapModule.Empty<Guid, string>(),
                MapModule.Empty<string, Guid>(), MapModule.Empty<Guid, Device>(), vfs, false, null);
            return Tuple.Create(model, Cmd.Empty);
        }

        public static Tuple<CoreTypes.CoreModel, Cmd> update(CoreTypes.CoreMsg msg, CoreTypes.CoreModel model) => Tuple.Create(model, Cmd.Empty);

        public static void dispose(CoreTypes.CoreModel model) { }

        public static FSharpFunc<EventType, Unit> logEvent = FuncConvert.FromAction<EventType>(e => Console.WriteLine($"Event: {e}"));
    }
}

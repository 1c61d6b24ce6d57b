/*
 * Builds the asynchronous steps behind device registration as F# closure classes. rr wraps a
 * delayed rk in a try/with whose handler passes onFail to awi. rk generates a device from the
 * model and binds it into RegisterWithDevice, which sends it to the server and binds the reply
 * into HandleRegisterResult. rx runs an already built register async under a separate handler.
 * Smaller helpers reset one model field, start an async without waiting, return a fixed message
 * and forward curried string functions. Another adds a share's members, keyed by member id, to a
 * token result.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using T4 = Microsoft.FSharp.Core.Unit;
using T3 = FileQuickie.CoreTypes.CoreMsg;
using T2 = FileQuickie.CoreTypes.CoreModel;
using T1 = Shared.RegisterModel;
using T = Shared.DeviceRegistration;
using static FileQuickie.CoreTypes;
using Shared;

namespace FileQuickie
{
  public static partial class CoreState
  {
    internal sealed partial class RegisterWithDevice : FSharpFunc<T, FSharpAsync<T3>>
    {
      /// <summary>
      /// Runs once a device exists: sends the register model and device to the server, then hands
      /// the result to HandleRegisterResult, which picks onSuccess or onFail.
      /// </summary>
      public override FSharpAsync<T3> Invoke(T device)
      {
        // Both values travel as one Tuple because the API function takes a single tupled argument.
        FSharpAsync<FSharpResult<TokenResult, FSharpList<RegisterError>>> a = CoreTypes.API.Register.Invoke(new Tuple<T1, T>(registerModel, device));
        // The handler carries model, onSuccess and onFail forward so it can choose a callback once
        // the result arrives, either a TokenResult or a list of RegisterError.
        FSharpFunc<FSharpResult<TokenResult, FSharpList<RegisterError>>, FSharpAsync<T3>> b = new HandleRegisterResult(model, onSuccess, onFail);

        // The call is not made here; MakeAsync defers it until the returned async is started, and
        // then binds the server result into HandleRegisterResult.
        return AsyncPrimitives.MakeAsync(new BindRegisterResult(a, b));
      }
    }

    /// <summary>
    /// Async body that runs computation and passes its result to binder; rk uses it to feed the
    /// generated device into RegisterWithDevice.
    /// </summary>
    [Serializable]

    internal sealed class rj : FSharpFunc<AsyncActivation<T3>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<T> computation;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpAsync<T3>> binder;
      [DebuggerNonUserCode]
      internal rj(FSharpAsync<T> computation, FSharpFunc<T, FSharpAsync<T3>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<T3> ctxt)
      {
        // Bind continues in the same activation, so an exception in computation skips binder and
        // reaches the enclosing TryWith set up by rq.
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }
    }

    /// <summary>
    /// Second stage of the register flow, kept as a closure so rr can delay it: generateDevice then
    /// runs only when the outer async is started, not when rr is invoked.
    /// </summary>
    [Serializable]

    internal sealed class rk : FSharpFunc<T4, FSharpAsync<T3>>
    {
      public T2 model;
      public T1 registerModel;
      public FSharpFunc<T4, T4> onSuccess;
      public FSharpFunc<T4, T4> onFail;
      [DebuggerNonUserCode]
      internal rk(T2 model, T1 registerModel, FSharpFunc<T4, T4> onSuccess, FSharpFunc<T4, T4> onFail)
      {
        this.model = model;
        this.registerModel = registerModel;
        this.onSuccess = onSuccess;
        this.onFail = onFail;
      }

      public override FSharpAsync<T3> Invoke(T4 unitVar)
      {
        // generateDevice sees the model captured when this closure was built, not any newer state.
        FSharpAsync<T> a = FileQuickie.CoreState.generateDevice(model);

        FSharpFunc<T, FSharpAsync<T3>> b = new RegisterWithDevice(model, registerModel, onSuccess, onFail);

        // Order matters: the device must be generated before RegisterWithDevice can send it, so
        // RegisterWithDevice is the binder and never runs on its own.
        return AsyncPrimitives.MakeAsync(new rj(a, b));
      }
    }

    /// <summary>
    /// Holds the partial application of a curried two-string function and forwards the second
    /// argument to it.
    /// </summary>
    [Serializable]

    internal sealed class rl : FSharpFunc<string, T4>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, T4> clo2;
      [DebuggerNonUserCode]
      internal rl(FSharpFunc<string, T4> clo2)
      {
        this.clo2 = clo2;
      }

      public override T4 Invoke(string arg20)
      {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Wraps a curried two-string function: calling it with the first string yields an rl over the
    /// partial result, so applying a and then b through rm gives the same result as clo1 applied to
    /// a and then b.
    /// </summary>
    [Serializable]

    internal sealed class rm : FSharpFunc<string, FSharpFunc<string, T4>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, T4>> clo1;
      [DebuggerNonUserCode]
      internal rm(FSharpFunc<string, FSharpFunc<string, T4>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, T4> Invoke(string arg10)
      {
        FSharpFunc<string, T4> a = clo1.Invoke(arg10);
        return new rl(a);
      }
    }

    /// <summary>
    /// Update step that issues no commands: returns a modified copy of the model and an empty
    /// command list.
    /// </summary>
    [Serializable]
    internal sealed class rn : FSharpFunc<T2, Tuple<T2, FSharpList<FSharpFunc<FSharpFunc<T3, T4>, T4>>>>
    {
      [DebuggerNonUserCode]
      internal rn()
      {
      }

      public override Tuple<T2, FSharpList<FSharpFunc<FSharpFunc<T3, T4>, T4>>> Invoke(T2 model)
      {
        // The model's other fields are passed through unchanged. Only the argument between VFS and
        // ApiVersionCompatible is forced to false, so a model with true there comes back identical
        // apart from that one value.
        return new Tuple<T2, FSharpList<FSharpFunc<FSharpFunc<T3, T4>, T4>>>(new CoreModel(model.Keys, model.peers, model.callbacks, model.bridgeState, model.bridgeSend, model.Dependencies, model.Name, model.connectingPeers, model.LoginToken, model.MappedPaths, model.MappedPathIds, model.Devices, model.VFS, false, model.ApiVersionCompatible), FSharpList<FSharpFunc<FSharpFunc<T3, T4>, T4>>.Empty);
      }

      /// <summary>
      /// The closure captures no state, so one shared instance serves every call; bab, bac and bad
      /// follow the same pattern.
      /// </summary>
      internal static readonly rn baa = new rn();
    }

    /// <summary>
    /// Async body that completes at once with the stored message, without running anything else.
    /// </summary>
    [Serializable]

    internal sealed class ro : FSharpFunc<AsyncActivation<T3>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T3 value;
      [DebuggerNonUserCode]
      internal ro(T3 value)
      {
        this.value = value;
      }

      public override AsyncReturn Invoke(AsyncActivation<T3> ctxt)
      {
        return ctxt.OnSuccess(value);
      }
    }

    [Serializable]

    internal sealed class rp : FSharpFunc<Exception, FSharpOption<FSharpAsync<T3>>>
    {
      public FSharpFunc<T4, T4> onFail;
      [DebuggerNonUserCode]
      internal rp(FSharpFunc<T4, T4> onFail)
      {
        this.onFail = onFail;
      }

      public override FSharpOption<FSharpAsync<T3>> Invoke(Exception edi)
      {
        // Returning Some marks every exception as handled, so the async continues with the async
        // from awi instead of failing; onFail travels with the exception.
        return FSharpOption<FSharpAsync<T3>>.Some(FileQuickie.CoreState.awi(onFail, edi));
      }
    }

    /// <summary>
    /// Guards the whole register computation, so an exception in device generation, the server call
    /// or result handling goes to rp.
    /// </summary>
    [Serializable]
    internal sealed class rq : FSharpFunc<AsyncActivation<T3>, AsyncReturn>
    {
      public FSharpFunc<T4, T4> onFail;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<T3> computation;
      [DebuggerNonUserCode]
      internal rq(FSharpFunc<T4, T4> onFail, FSharpAsync<T3> computation)
      {
        this.onFail = onFail;
        this.computation = computation;
      }

      public override AsyncReturn Invoke(AsyncActivation<T3> ctxt)
      {
        return AsyncPrimitives.TryWith(ctxt, computation, new rp(onFail));
      }
    }

    [Serializable]
    internal sealed class rr : FSharpFunc<T4, FSharpAsync<T3>>
    {
      public T2 model;
      public T1 registerModel;
      public FSharpFunc<T4, T4> onSuccess;
      public FSharpFunc<T4, T4> onFail;
      [DebuggerNonUserCode]
      internal rr(T2 model, T1 registerModel, FSharpFunc<T4, T4> onSuccess, FSharpFunc<T4, T4> onFail)
      {
        this.model = model;
        this.registerModel = registerModel;
        this.onSuccess = onSuccess;
        this.onFail = onFail;
      }

      /// <summary>
      /// Delay keeps rk from running now; each start of the returned async generates a fresh device
      /// and makes a new call, all inside the TryWith from rq.
      /// </summary>
      public override FSharpAsync<T3> Invoke(T4 unitVar)
      {
        FSharpAsync<T3> a = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new rk(this.model, this.registerModel, this.onSuccess, this.onFail));

        return AsyncPrimitives.MakeAsync(new rq(this.onFail, a));
      }
    }

    [Serializable]

    internal sealed class rs : FSharpFunc<FSharpAsync<T4>, T4>
    {
      [DebuggerNonUserCode]
      internal rs()
      {
      }

      /// <summary>
      /// Starts the async on the thread pool and returns without waiting for it; the null token
      /// argument selects the default cancellation token.
      /// </summary>
      public override T4 Invoke(FSharpAsync<T4> x)
      {
        FSharpAsync.Start(x, null);
        // null is how F# represents unit here.
        return null;
      }

      internal static readonly rs bab = new rs();
    }

    [Serializable]

    internal sealed class rt : FSharpFunc<T4, FSharpAsync<T3>>
    {
      public FSharpAsync<T3> registerAsync;
      [DebuggerNonUserCode]
      internal rt(FSharpAsync<T3> registerAsync)
      {
        this.registerAsync = registerAsync;
      }

      /// <summary>
      /// Returns the same stored async on every call; Delay in rx calls it only when the outer
      /// async starts.
      /// </summary>
      public override FSharpAsync<T3> Invoke(T4 unitVar)
      {
        return registerAsync;
      }
    }

    [Serializable]
    internal sealed class ru : FSharpFunc<AsyncActivation<T3>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T3 value;
      [DebuggerNonUserCode]
      internal ru(T3 value)
      {
        this.value = value;
      }

      /// <summary>
      /// Same as ro: completes at once with the stored message.
      /// </summary>
      public override AsyncReturn Invoke(AsyncActivation<T3> ctxt)
      {
        return ctxt.OnSuccess(value);
      }
    }

    [Serializable]

    internal sealed class rv : FSharpFunc<Exception, FSharpOption<FSharpAsync<T3>>>
    {
      [DebuggerNonUserCode]
      internal rv()
      {
      }

      public override FSharpOption<FSharpAsync<T3>> Invoke(Exception edi)
      {
        // Every exception is handled here too, using the async from awj; unlike rp, no onFail
        // callback is involved.
        return FSharpOption<FSharpAsync<T3>>.Some(CoreState.awj(edi));
      }

      internal static readonly rv bac = new rv();
    }

    [Serializable]

    internal sealed class rw : FSharpFunc<AsyncActivation<T3>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<T3> computation;
      [DebuggerNonUserCode]
      internal rw(FSharpAsync<T3> computation)
      {
        this.computation = computation;
      }

      public override AsyncReturn Invoke(AsyncActivation<T3> ctxt)
      {
        // The handler is the shared rv instance because it needs no captured callback.
        return AsyncPrimitives.TryWith(ctxt, computation, rv.bac);
      }
    }

    [Serializable]
    internal sealed class rx : FSharpFunc<T4, FSharpAsync<T3>>
    {
      public FSharpAsync<T3> registerAsync;
      [DebuggerNonUserCode]
      internal rx(FSharpAsync<T3> registerAsync)
      {
        this.registerAsync = registerAsync;
      }

      /// <summary>
      /// Delay puts the handoff to the stored async inside TryWith, so an exception raised when it
      /// starts is caught as well.
      /// </summary>
      public override FSharpAsync<T3> Invoke(T4 unitVar)
      {
        FSharpAsync<T3> a = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new rt(this.registerAsync));

        return AsyncPrimitives.MakeAsync(new rw(a));
      }
    }

    /// <summary>
    /// Maps a share member to a tuple with its member id and the member.
    /// </summary>
    [Serializable]

    internal sealed class ry : FSharpFunc<ShareMember, Tuple<Guid, ShareMember>>
    {
      [DebuggerNonUserCode]
      internal ry()
      {
      }

      public override Tuple<Guid, ShareMember> Invoke(ShareMember m)
      {
        return new Tuple<Guid, ShareMember>(m.Member.Id, m);
      }

      internal static readonly ry bad = new ry();
    }

    /// <summary>
    /// Adds the share and its members to the token result
    /// </summary>
    [Serializable]

    internal sealed class rz : FSharpFunc<TokenResult, TokenResult>
    {
      public Guid shareId;
      public FSharpList<ShareMember> members;
      [DebuggerNonUserCode]
      internal rz(Guid shareId, FSharpList<ShareMember> members)
      {
        this.shareId = shareId;
        this.members = members;
      }

      public override TokenResult Invoke(TokenResult l)
      {
        // Members are keyed by member id; if two members share an id, OfList keeps the later one.
        FSharpMap<Guid, ShareMember> a = MapModule.OfList(ListModule.Map(ry.bad, members));

        // Map.Add replaces any existing entry for shareId, so a repeated share is overwritten, not
        // merged; token, device id, enabled flag and permissions are copied unchanged.
        return new TokenResult(l.Token, l.SharingWith.Add(shareId, a), l.DeviceId, l.IsEnabled, l.MyPermissions);
      }
    }
  }
}

/*
 * Builds the asynchronous login and registration steps that feed model updates back into the core
 * message loop. LoginComputation chooses one of four paths: an existing token, a login already
 * running, missing credentials, or a new-device login. The new-device login runs under a handler
 * that catches any exception. The registration helpers bind an async register call to
 * HandleRegisterResult, which either passes the token on to handleLoginToken or reports failure.
 * Most paths that finish without a token return an AsyncUpdate message that clears the
 * login-in-progress flag in the model.
 */
using System;
using System.Threading;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Newtonsoft.Json;

namespace FileQuickie
{
    public static partial class CoreState 
    {
        internal sealed partial class LoginWithNewDevice : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            /// <summary>
            /// Only stores the values; Invoke has to run before any device generation or network
            /// work begins.
            /// </summary>
            internal LoginWithNewDevice(
              CoreTypes.CoreModel model,
              FSharpFunc<string, Unit> onSuccess,
              FSharpFunc<Unit, Unit> onFail,
              Shared.LoginModel loginModel)
            {
                this.model = model;
                this.onSuccess = onSuccess;
                this.onFail = onFail;
                this.loginModel = loginModel;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // The device-registration computation is created from the current model before the
                // continuation that consumes it, and both are handed to the combinator below.
                FSharpAsync<Shared.DeviceRegistration> deviceRegistration = CoreState.generateDevice(model);
                // The continuation receives the same model, callbacks and credentials, so the
                // login it performs sees the state captured when LoginComputation ran.
                FSharpFunc<Shared.DeviceRegistration, FSharpAsync<CoreTypes.CoreMsg>> loginWithDevice = new CoreState.qn(model, onSuccess, onFail, loginModel);
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.rj(deviceRegistration, loginWithDevice));
            }
        }

        /// <summary>
        /// Forwards a string to a wrapped callback; adding this layer does not change the result.
        /// </summary>
        [Serializable]
        internal sealed class ApplyStringAction : FSharpFunc<string, Unit>
        {
            /// <summary>
            /// The callback that receives each string; it returns F# unit.
            /// </summary>
            public FSharpFunc<string, Unit> action;

            internal ApplyStringAction(FSharpFunc<string, Unit> action)
            {
                this.action = action;
            }

            public override Unit Invoke(string value)
            {
                return action.Invoke(value);
            }
        }

        /// <summary>
        /// Wraps a two-argument string callback so that applying the first string gives back an
        /// ApplyStringAction.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringAction : FSharpFunc<string, FSharpFunc<string, Unit>>
        {
            public FSharpFunc<string, FSharpFunc<string, Unit>> action;

            internal CurriedStringAction(FSharpFunc<string, FSharpFunc<string, Unit>> action)
            {
                this.action = action;
            }

            public override FSharpFunc<string, Unit> Invoke(string first)
            {
                // The wrapped callback is partially applied first; a new ApplyStringAction is
                // allocated on each call.
                FSharpFunc<string, Unit> applied = action.Invoke(first);
                return new CoreState.ApplyStringAction(applied);
            }
        }

        /// <summary>
        /// Model update that turns the login-in-progress flag off and changes nothing else.
        /// </summary>
        [Serializable]
        internal sealed class ResetLoginInProgress : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>>
        {
            internal ResetLoginInProgress()
            {
            }

            public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model)
            {
                // Every field is copied except the slot after VFS, which is set to false;
                // LoginInProgress is the one flag not read back. The command list is empty, so the
                // update sends no further messages.
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.Keys, model.peers, model.callbacks, model.bridgeState, model.bridgeSend, model.Dependencies, model.Name, model.connectingPeers, model.LoginToken, model.MappedPaths, model.MappedPathIds, model.Devices, model.VFS, false, model.ApiVersionCompatible), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }

            /// <summary>
            /// One shared instance is enough because the update holds no state.
            /// </summary>
            internal static readonly CoreState.ResetLoginInProgress Instance = new CoreState.ResetLoginInProgress();
        }

        /// <summary>
        /// Async body that completes at once with a message fixed at construction.
        /// </summary>
        [Serializable]
        internal sealed class ReturnLoginMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnLoginMsg(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            /// <summary>
            /// Finishes the activation through its success continuation with no await.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Exception filter for the new-device login.
        /// </summary>
        [Serializable]
        internal sealed class LoginFailureHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>>
        {
            public FSharpFunc<Unit, Unit> onFail;

            internal LoginFailureHandler(FSharpFunc<Unit, Unit> onFail)
            {
                this.onFail = onFail;
            }

            public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception edi)
            {
                // Always returns Some, so every exception is treated as handled; the recovery
                // computation is built from onFail and the exception.
                return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(CoreState.awg(onFail, edi));
            }
        }

        /// <summary>
        /// Async body that runs the login computation under the failure handler.
        /// </summary>
        [Serializable]
        internal sealed class LoginWithFailureHandler : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpFunc<Unit, Unit> onFail;
            public FSharpAsync<CoreTypes.CoreMsg> computation;

            internal LoginWithFailureHandler(FSharpFunc<Unit, Unit> onFail, FSharpAsync<CoreTypes.CoreMsg> computation)
            {
                this.onFail = onFail;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                // TryWith catches exceptions thrown while the computation runs and moves control
                // to LoginFailureHandler rather than out of the async.
                return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, new CoreState.LoginFailureHandler(onFail));
            }
        }

        /// <summary>
        /// Entry point for a login attempt; it captures the model, the credentials and both
        /// callbacks.
        /// </summary>
        [Serializable]
        internal sealed class LoginComputation : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public CoreTypes.CoreModel model;
            public FSharpFunc<string, Unit> onSuccess;
            public FSharpFunc<Unit, Unit> onFail;
            public Shared.LoginModel loginModel;

            internal LoginComputation(
              CoreTypes.CoreModel model,
              FSharpFunc<string, Unit> onSuccess,
              FSharpFunc<Unit, Unit> onFail,
              Shared.LoginModel loginModel)
            {
                this.model = model;
                this.onSuccess = onSuccess;
                this.onFail = onFail;
                this.loginModel = loginModel;
            }

            /// <summary>
            /// The checks run in order: an existing token first, then a login already running, then
            /// blank credentials, and only then a real login.
            /// </summary>
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                CoreTypes.CoreMsg msg;
                // With a token present, no network work happens; the caller gets the stored token
                // at once.
                if (model.LoginToken != null)
                {
                    Console.Out.WriteLine("Already logged in");
                    // Called synchronously, before the returned async is started.
                    onSuccess.Invoke(model.LoginToken.Value.Token);
                    // The flag is still reset here because a caller may have set it before this
                    // path runs.
                    msg = CoreTypes.CoreMsg.NewAsyncUpdate(CoreState.ResetLoginInProgress.Instance);
                    return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnLoginMsg(msg));
                }
                FSharpAsync<Unit> x;
                FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder;
                // A concurrent login is not started twice; the check is retried after a wait.
                if (model.LoginInProgress)
                {
                    Console.Out.WriteLine("Login process already happening, checking again after sleep");
                    // A 500 ms pause before the retry closure runs.
                    x = FSharpAsync.Sleep(500);
                    // The retry closure gets the callbacks and credentials but not this model, so
                    // the model it checks comes from somewhere other than this stale copy.
                    binder = new CoreState.qf(onSuccess, onFail, loginModel);
                    return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.qg(x, binder));
                }
                // Null, empty or whitespace-only values for either field fail at once; for example
                // a username of "   " stops here.
                if (string.IsNullOrWhiteSpace(loginModel.Username) || string.IsNullOrWhiteSpace(loginModel.Password))
                {
                    // F# unit is represented as null in C#, so this is an ordinary call to the
                    // failure callback.
                    onFail.Invoke(null);
                    msg = CoreTypes.CoreMsg.NewAsyncUpdate(CoreState.ResetLoginInProgress.Instance);
                    return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnLoginMsg(msg));
                }
                // Delay postpones device generation until the async is run, not when it is built.
                FSharpAsync<CoreTypes.CoreMsg> loginAsync = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreState.LoginWithNewDevice(model, onSuccess, onFail, loginModel));
                // Exceptions from device generation or the login itself reach LoginFailureHandler.
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.LoginWithFailureHandler(onFail, loginAsync));
            }
        }

        /// <summary>
        /// Starts a unit async in the background and returns straight away.
        /// </summary>
        [Serializable]
        internal sealed class StartAsync : FSharpFunc<FSharpAsync<Unit>, Unit>
        {
            internal StartAsync()
            {
            }

            public override Unit Invoke(FSharpAsync<Unit> x)
            {
                // A null option means no cancellation token is supplied, so the started work
                // cannot be cancelled through this call.
                FSharpAsync.Start(x, (FSharpOption<CancellationToken>)null);
                // Unit return expressed as null.
                return null;
            }

            internal static readonly CoreState.StartAsync Instance = new CoreState.StartAsync();
        }

        /// <summary>
        /// Delay body that returns an async already built.
        /// </summary>
        [Serializable]
        internal sealed class ReturnLoginAsync : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public FSharpAsync<CoreTypes.CoreMsg> loginAsync;

            internal ReturnLoginAsync(FSharpAsync<CoreTypes.CoreMsg> loginAsync)
            {
                this.loginAsync = loginAsync;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                return loginAsync;
            }
        }

        /// <summary>
        /// Async body that completes at once with a fixed message.
        /// </summary>
        [Serializable]
        internal sealed class ReturnMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnMsg(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Stateless exception filter that always handles the exception.
        /// </summary>
        [Serializable]
        internal sealed class FailureHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>>
        {
            internal FailureHandler()
            {
            }

            public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception edi)
            {
                // Some means the exception is consumed; the recovery computation depends only on
                // the exception.
                return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(CoreState.awh(edi));
            }

            internal static readonly CoreState.FailureHandler Instance = new CoreState.FailureHandler();
        }

        /// <summary>
        /// Runs a computation so that any exception it throws goes to the shared FailureHandler.
        /// </summary>
        [Serializable]
        internal sealed class WithFailureHandler : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpAsync<CoreTypes.CoreMsg> computation;

            internal WithFailureHandler(FSharpAsync<CoreTypes.CoreMsg> computation)
            {
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                // A failure while running the computation leads to FailureHandler's recovery
                // computation, not to an escaping exception.
                return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, CoreState.FailureHandler.Instance);
            }
        }

        /// <summary>
        /// Wraps a prepared login async with deferred start and exception handling.
        /// </summary>
        [Serializable]
        internal sealed class DelayedLogin : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public FSharpAsync<CoreTypes.CoreMsg> loginAsync;

            internal DelayedLogin(FSharpAsync<CoreTypes.CoreMsg> loginAsync)
            {
                this.loginAsync = loginAsync;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // Through Delay the stored async is fetched only when the result runs, so each run
                // of the outer async asks for it again.
                FSharpAsync<CoreTypes.CoreMsg> delayed = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreState.ReturnLoginAsync(loginAsync));
                // The delayed login runs inside TryWith with the stateless FailureHandler.
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.WithFailureHandler(delayed));
            }
        }

        /// <summary>
        /// Adapts a callback that takes no argument to one that takes the token string, so a
        /// registration success callback can be passed where a token callback is expected.
        /// </summary>
        [Serializable]
        internal sealed class IgnoreToken : FSharpFunc<string, Unit>
        {
            public FSharpFunc<Unit, Unit> onSuccess;

            internal IgnoreToken(FSharpFunc<Unit, Unit> onSuccess)
            {
                this.onSuccess = onSuccess;
            }

            public override Unit Invoke(string token)
            {
                // The token is discarded; onSuccess gets unit.
                return onSuccess.Invoke(null);
            }
        }

        /// <summary>
        /// Same update as ResetLoginInProgress, used on the registration error path.
        /// </summary>
        [Serializable]
        internal sealed class ResetLoginInProgressOnError : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>>
        {
            internal ResetLoginInProgressOnError()
            {
            }

            public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model)
            {
                // Only the flag slot after VFS changes, to false, and no follow-up commands are
                // produced.
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.Keys, model.peers, model.callbacks, model.bridgeState, model.bridgeSend, model.Dependencies, model.Name, model.connectingPeers, model.LoginToken, model.MappedPaths, model.MappedPathIds, model.Devices, model.VFS, false, model.ApiVersionCompatible), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }

            internal static readonly CoreState.ResetLoginInProgressOnError Instance = new CoreState.ResetLoginInProgressOnError();
        }

        /// <summary>
        /// Async body that completes at once with the registration outcome message.
        /// </summary>
        [Serializable]
        internal sealed class ReturnRegisterMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnRegisterMsg(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Turns the result of a register call into the next async step.
        /// </summary>
        [Serializable]
        internal sealed class HandleRegisterResult : FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public CoreTypes.CoreModel model;
            public FSharpFunc<Unit, Unit> onSuccess;
            public FSharpFunc<Unit, Unit> onFail;

            internal HandleRegisterResult(
              CoreTypes.CoreModel model,
              FSharpFunc<Unit, Unit> onSuccess,
              FSharpFunc<Unit, Unit> onFail)
            {
                this.model = model;
                this.onSuccess = onSuccess;
                this.onFail = onFail;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>> result)
            {
                // Tag 0 is Ok and 1 is Error in an F# Result, so this branch handles success.
                if (result.Tag != 1)
                {
                    // The token result goes through the same token handling as login, with the
                    // token wrapped away from the unit success callback.
                    return CoreState.handleLoginToken(result.ResultValue, model, new CoreState.IgnoreToken(onSuccess), onFail);
                }
                // The list of register errors is ignored; only the failure callback is signalled.
                onFail.Invoke(null);
                // On error the in-progress flag is cleared through the update message, so a later
                // attempt is not blocked.
                CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewAsyncUpdate(CoreState.ResetLoginInProgressOnError.Instance);
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnRegisterMsg(msg));
            }
        }

        /// <summary>
        /// Runs the register computation and passes its Result to the binder.
        /// </summary>
        [Serializable]
        internal sealed class BindRegisterResult : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>> computation;
            public FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>, FSharpAsync<CoreTypes.CoreMsg>> binder;

            internal BindRegisterResult(
              FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>> computation,
              FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>, FSharpAsync<CoreTypes.CoreMsg>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                // Bind waits for the computation to finish before the binder runs; an exception
                // from the computation skips the binder.
                return AsyncPrimitives.Bind<CoreTypes.CoreMsg, FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>>(ctxt, computation, binder);
            }
        }

        [Serializable]
        internal sealed partial class RegisterWithDevice : FSharpFunc<Shared.DeviceRegistration, FSharpAsync<CoreTypes.CoreMsg>>
        {
            /// <summary>
            /// Model captured when registration began, used when the returned token is applied.
            /// </summary>
            public CoreTypes.CoreModel model;
            /// <summary>
            /// The registration details taken from the user.
            /// </summary>
            public Shared.RegisterModel registerModel;
            /// <summary>
            /// Called with unit after a token has been received successfully.
            /// </summary>
            public FSharpFunc<Unit, Unit> onSuccess;
            /// <summary>
            /// Called with unit when registration fails.
            /// </summary>
            public FSharpFunc<Unit, Unit> onFail;

            /// <summary>
            /// Only stores the captured values; the device registration is supplied later as the
            /// argument.
            /// </summary>
            internal RegisterWithDevice(
              CoreTypes.CoreModel model,
              Shared.RegisterModel registerModel,
              FSharpFunc<Unit, Unit> onSuccess,
              FSharpFunc<Unit, Unit> onFail)
            {
                this.model = model;
                this.registerModel = registerModel;
                this.onSuccess = onSuccess;
                this.onFail = onFail;
            }
        }
    }
}

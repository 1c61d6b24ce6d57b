/*
 * Defines several cases of the CoreMsg message union as nested subclasses, each of which passes
 * its own tag to the CoreMsg base constructor and keeps its payload in internal readonly fields
 * that are set once in the constructor. Each case exposes those fields through read-only
 * properties whose CompilationMapping attribute records the case number and the zero-based field
 * position, so F# code sees them as the case's fields in order. The nested debug-view classes act
 * as debugger type proxies: each wraps a case instance and reads its internal fields directly, so
 * the debugger shows named items while the raw fields stay hidden. No method here acts on the
 * payloads; the types only hold them.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace FileQuickie;

public static partial class CoreTypes
{
    public partial class CoreMsg
    {
        /// <summary>
        /// Case number 5 carries a Guid, a Type and two callbacks, one taking an object and one
        /// taking an Exception. The debugger renders it through __DebugDisplay without surrounding
        /// quotes (the nq specifier) and expands it through AddCallBackDebugView.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(AddCallBackDebugView))]
        public class AddCallBack : CoreMsg
        {
            /// <summary>
            /// Hidden from the debugger's field list; the Item1 property and the debug view show
            /// the same value instead. Every backing field in this file follows the same pattern.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Guid item1;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Type item2;

            /// <summary>
            /// Callback that receives a value typed only as object, so the receiver has to cast it;
            /// the Type held in item2 travels alongside it in the same message.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<object, Unit> item3;

            /// <summary>
            /// Failure callback; it receives the Exception itself rather than a message string.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<Exception, Unit> item4;
            
            /// <summary>
            /// Internal, so only code inside this assembly can build the case.
            /// base(Tags.AddCallBack) stores the tag that marks which case an instance is, so each
            /// subclass must pass its own tag.
            /// </summary>
            [DebuggerNonUserCode]
            internal AddCallBack(Guid item1, Type item2, FSharpFunc<object, Unit> item3, FSharpFunc<Exception, Unit> item4)
                : base(Tags.AddCallBack)
            {
                // The C# base constructor has already run at this point, so the tag is set before
                // any payload field is assigned.
                this.item1 = item1;
                this.item2 = item2;
                this.item3 = item3;
                this.item4 = item4;
            }

            /// <summary>
            /// The two numbers are the case number (5) and the field position (0); Item2 to Item4
            /// use 1, 2 and 3. Changing these changes the field order that F# metadata reports for
            /// the case.
            /// </summary>
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 5, 0)]
            public Guid Item1
            {
                [DebuggerNonUserCode]
                get { return item1; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 5, 1)]
            public Type Item2
            {
                [DebuggerNonUserCode]
                get { return item2; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 5, 2)]
            public FSharpFunc<object, Unit> Item3
            {
                [DebuggerNonUserCode]
                get { return item3; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 5, 3)]
            public FSharpFunc<Exception, Unit> Item4
            {
                [DebuggerNonUserCode]
                get { return item4; }
            }
        }

        /// <summary>
        /// Case number 6 pairs a PeerId with an IPeerAPI value, at field positions 0 and 1.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(BuildApiDebugView))]
        public class BuildApi : CoreMsg
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Shared.Client.PeerId item1;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly CoreTypes.IPeerAPI item2;
            
            /// <summary>
            /// Neither argument is checked, so a null IPeerAPI is stored as given.
            /// </summary>
            [DebuggerNonUserCode]
            internal BuildApi(Shared.Client.PeerId item1, CoreTypes.IPeerAPI item2) : base(Tags.BuildApi)
            {
                this.item1 = item1;
                this.item2 = item2;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 6, 0)]
            public Shared.Client.PeerId Item1
            {
                [DebuggerNonUserCode]
                get { return item1; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 6, 1)]
            public CoreTypes.IPeerAPI Item2
            {
                [DebuggerNonUserCode]
                get { return item2; }
            }
        }
        
        /// <summary>
        /// Case number 7 holds one function that takes the current CoreModel and returns a tuple of
        /// the next CoreModel and a list of effects.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(AsyncUpdateDebugView))]
        public class AsyncUpdate : CoreMsg
        {
            /// <summary>
            /// Each list element is a function that is handed another function accepting a CoreMsg
            /// and returning Unit, so an effect can send further messages through it. An empty
            /// FSharpList carries no effects at all.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<CoreModel, Tuple<CoreModel,FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> item;
            
            [DebuggerNonUserCode]
            internal AsyncUpdate(FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> item) : base(Tags.AsyncUpdate)
            {
                // Only the function is stored; nothing here invokes it, so no CoreModel is read or
                // changed when the message is built.
                this.item = item;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 7, 0)]
            public FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> Item
            {
                [DebuggerNonUserCode]
                get { return item; }
            }
        }
        
        /// <summary>
        /// Case number 8 wraps a single string; the constructor does not check it, so null or empty
        /// text is kept as given.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(NameDebugView))]
        public class Name : CoreMsg
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item;
            
            [DebuggerNonUserCode]
            internal Name(string item) : base(Tags.Name)
            {
                this.item = item;
            }

            
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 8, 0)]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return item;
                }
            }
        }
        
        /// <summary>
        /// Case number 9 holds a LoginModel and two callbacks. Their properties are named onFail
        /// and onSuccess rather than Item2 and Item3, while the mapping attribute still places them
        /// at positions 1 and 2.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(LoginAttemptDebugView))]
        public class LoginAttempt : CoreMsg
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Shared.LoginModel item1;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<Unit, Unit> _onFail;

            /// <summary>
            /// The success callback takes a string, unlike RegisterAttempt, whose success callback
            /// takes only Unit.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<string, Unit> _onSuccess;
            
            /// <summary>
            /// The parameter order (model, failure, success) differs from a success-first order, so
            /// callers that swap the two functions still compile when the types match;
            /// LoginAttempt's types differ, but RegisterAttempt's do not.
            /// </summary>
            [DebuggerNonUserCode]
            internal LoginAttempt(Shared.LoginModel item1, FSharpFunc<Unit, Unit> _onFail, FSharpFunc<string, Unit> _onSuccess) : base(Tags.LoginAttempt)
            {
                this.item1 = item1;
                this._onFail = _onFail;
                this._onSuccess = _onSuccess;
            }
            
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 9, 0)]
            public Shared.LoginModel Item1
            {
                [DebuggerNonUserCode]
                get
                {
                    return item1;
                }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 9, 1)]
            public FSharpFunc<Unit, Unit> onFail
            {
                [DebuggerNonUserCode]
                get
                {
                    return _onFail;
                }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 9, 2)]
            public FSharpFunc<string, Unit> onSuccess
            {
                [DebuggerNonUserCode]
                get
                {
                    return _onSuccess;
                }
            }
        }
        
        /// <summary>
        /// Case number 10 holds a RegisterModel, exposed as register, and two Unit callbacks. The
        /// backing fields keep an underscore prefix, so any debug view or other code that reads
        /// fields directly must use those names.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(RegisterAttemptDebugView))]
        public class RegisterAttempt : CoreMsg
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Shared.RegisterModel _register;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<Unit, Unit> _onFail;

            /// <summary>
            /// Both callbacks here take Unit, so neither outcome passes a value back to its
            /// receiver.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpFunc<Unit, Unit> _onSuccess;
            
            /// <summary>
            /// Both callbacks have the same type FSharpFunc&lt;Unit, Unit&gt;, so passing them in
            /// the wrong order compiles without complaint; the failure callback comes first.
            /// </summary>
            [DebuggerNonUserCode]
            internal RegisterAttempt(Shared.RegisterModel _register, FSharpFunc<Unit, Unit> _onFail, FSharpFunc<Unit, Unit> _onSuccess) : base(Tags.RegisterAttempt)
            {
                this._register = _register;
                this._onFail = _onFail;
                this._onSuccess = _onSuccess;
            }
            
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 10, 0)]
            public Shared.RegisterModel register
            {
                [DebuggerNonUserCode]
                get
                {
                    return _register;
                }
            }
            
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 10, 1)]
            public FSharpFunc<Unit, Unit> onFail
            {
                [DebuggerNonUserCode]
                get
                {
                    return _onFail;
                }
            }
            
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 10, 2)]
            public FSharpFunc<Unit, Unit> onSuccess
            {
                [DebuggerNonUserCode]
                get
                {
                    return _onSuccess;
                }
            }
        }
        
        /// <summary>
        /// Case number 13 wraps a single bool flag at field position 0.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(ApiVersionIsCompatibleDebugView))]
        public class ApiVersionIsCompatible : CoreMsg
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly bool item;
            
            [DebuggerNonUserCode]
            internal ApiVersionIsCompatible(bool item) : base(Tags.ApiVersionIsCompatible)
            {
                // A bool cannot be null, so this case always carries a definite true or false.
                this.item = item;
            }

            
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 13, 0)]
            public bool Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return item;
                }
            }
        }
        
        /// <summary>
        /// Case number 14 carries a Guid, a string and an F# list of ShareMember values at
        /// positions 0, 1 and 2.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [DebuggerTypeProxy(typeof(AddMappedPathDebugView))]
        public class AddMappedPath : CoreMsg
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Guid item1;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item2;

            /// <summary>
            /// An FSharpList is immutable, so holding the reference keeps the list's structure
            /// exactly as it was at construction; an empty list is a valid value here.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpList<Shared.ShareMember> item3;
            
            [DebuggerNonUserCode]
            internal AddMappedPath(Guid item1, string item2, FSharpList<Shared.ShareMember> item3) : base(Tags.AddMappedPath)
            {
                this.item1 = item1;
                this.item2 = item2;
                this.item3 = item3;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 14, 0)]
            public Guid Item1
            {
                [DebuggerNonUserCode]
                get { return item1; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 14, 1)]
            public string Item2
            {
                [DebuggerNonUserCode]
                get { return item2; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 14, 2)]
            public FSharpList<Shared.ShareMember> Item3
            {
                [DebuggerNonUserCode]
                get { return item3; }
            }
        }

        /// <summary>
        /// Debugger proxy for the BridgeMsg case (case number 0). The debugger constructs it with
        /// the instance being inspected and lists its properties in place of the object's own
        /// fields.
        /// </summary>
        [SpecialName]
        internal class BridgeMsgDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal CoreTypes.CoreMsg.BridgeMsg _obj;

            [DebuggerNonUserCode]
            public BridgeMsgDebugView(CoreTypes.CoreMsg.BridgeMsg obj)
            {
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
            public Shared.BridgeMessages.ClientBridgeMsg Item
            {
                // Reads BridgeMsg's internal field item directly, which compiles only because the
                // proxy sits in the same assembly as the case class; renaming that field means
                // updating this getter.
                [DebuggerNonUserCode]
                get { return _obj.item; }
            }
        }

        /// <summary>
        /// Proxy for the RegisterHub case (case number 1), whose payload is a hub typed by the
        /// server-to-client and client-to-server bridge message types.
        /// </summary>
        [SpecialName]
        internal class RegisterHubDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal CoreTypes.CoreMsg.RegisterHub _obj;

            [DebuggerNonUserCode]
            public RegisterHubDebugView(CoreTypes.CoreMsg.RegisterHub obj)
            {
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
            public Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> Item
            {
                [DebuggerNonUserCode]
                get { return _obj.item; }
            }
        }

        /// <summary>
        /// Proxy for the RTCConfigMsg case (case number 2). The property type
        /// CoreTypes.RTCConfigMsg is a separate type from the CoreMsg.RTCConfigMsg case that wraps
        /// it.
        /// </summary>
        [SpecialName]
        internal class RTCConfigMsgDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal CoreTypes.CoreMsg.RTCConfigMsg _obj;

            [DebuggerNonUserCode]
            public RTCConfigMsgDebugView(CoreTypes.CoreMsg.RTCConfigMsg obj)
            {
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 2, 0)]
            public CoreTypes.RTCConfigMsg Item
            {
                [DebuggerNonUserCode]
                get { return _obj.item; }
            }
        }

        /// <summary>
        /// Proxy for the PeerDataChannelMsg case (case number 3), exposing its three fields: a
        /// PeerId, a data channel and an inner message.
        /// </summary>
        [SpecialName]
        internal class PeerDataChannelMsgDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal CoreTypes.CoreMsg.PeerDataChannelMsg _obj;

            [DebuggerNonUserCode]
            public PeerDataChannelMsgDebugView(CoreTypes.CoreMsg.PeerDataChannelMsg obj)
            {
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 3, 0)]
            public Shared.Client.PeerId Item1
            {
                [DebuggerNonUserCode]
                get { return _obj.item1; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 3, 1)]
            public WebRTC.RTCDataChannelBase Item2
            {
                [DebuggerNonUserCode]
                get { return _obj.item2; }
            }

            /// <summary>
            /// The property type CoreTypes.PeerDataChannelMsg is the inner message type, not the
            /// CoreMsg case of the same name held in _obj.
            /// </summary>
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 3, 2)]
            public CoreTypes.PeerDataChannelMsg Item3
            {
                [DebuggerNonUserCode]
                get { return _obj.item3; }
            }
        }

        /// <summary>
        /// Proxy for the PeerMsg case (case number 4), exposing the PeerId and the WebRTC.PeerMsg
        /// it carries.
        /// </summary>
        [SpecialName]
        internal class PeerMsgDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal CoreTypes.CoreMsg.PeerMsg _obj;

            [DebuggerNonUserCode]
            public PeerMsgDebugView(CoreTypes.CoreMsg.PeerMsg obj)
            {
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 4, 0)]
            public Shared.Client.PeerId Item1
            {
                [DebuggerNonUserCode]
                get { return _obj.item1; }
            }

            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 4, 1)]
            public WebRTC.PeerMsg Item2
            {
                [DebuggerNonUserCode]
                get { return _obj.item2; }
            }
        }

        [SpecialName]
        internal partial class AddCallBackDebugView
        {
            /// <summary>
            /// Holds the AddCallBack instance being inspected; the getters below read its internal
            /// fields.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal CoreTypes.CoreMsg.AddCallBack _obj;

            [DebuggerNonUserCode]
            public AddCallBackDebugView(CoreTypes.CoreMsg.AddCallBack obj)
            {
                _obj = obj;
            }

            /// <summary>
            /// Carries the same mapping numbers (5, 0) as AddCallBack.Item1, so the proxy and the
            /// case report the Guid at the same field position.
            /// </summary>
            [DebuggerNonUserCode]
            [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 5, 0)]
            public Guid Item1
            {
                [DebuggerNonUserCode]
                get { return _obj.item1; }
            }
        }
    }
}

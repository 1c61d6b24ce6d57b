// A stand-in for the server of Shared.IDefaultApi and the bridge (the real one is not part of this program).
// Sign-in and device signalling are not rebuilt: users, devices, tokens, shares and received events live in a
// Store in memory, and passwords are compared as given.
//
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
// In process: var app = ServerApp.Build("--urls", url); await app.StartAsync(); ServerApp.StoreOf(app).Events ...
//
// HTTP: POST /api/{field} (Shared.Route.builder("IDefaultApi", field), field = the record's camelCase field name),
// body = the argument as Thoth Auto JSON (PascalCase, extra coders int64/uint64; a tuple is an array, unit is null),
// answer 200 = the result the same way; 400 for an argument that does not decode, 401 for an unknown token.
// Answered: apiVersion, register, login, event, createShare, addOrUpdateShareMember, getDevicesForUser. Each register/login issues a new
// device id and token; register of a taken name gives Error [UserExists], a wrong name or password Error [InvalidCredentials].
//
// Bridge: SignalR hub at /bridge. Each message is one Thoth Auto JSON string: client -> server by the hub method
// "Send" (a ServerBridgeMsg), server -> client by the client method "Receive" (a ClientBridgeMsg).
//  1. client: ConnectToDevice(Some token, deviceId) with the token issued for that device.
//     server: SendSignedMessage(s), s = "{userId}.{deviceId}.{HMAC-SHA256 of the first two, URI base64}".
//     A missing or unknown token, or another device's id, gets no answer.
//  2. client: PeerConnected(s). server: if s verifies, the connection joins its user's group, and
//     InitialPeers [(set [userId], PeerId(deviceId))] of the user's other joined devices goes to it,
//     NewPeer(set [userId], PeerId(its deviceId)) to those others. PeerId.Id is the device id as Guid.ToString().
//  3. PassDescription(peer, d) from a joined connection goes to the user's connections of that device as
//     ReceivedDescription(sender, d); PassCandidate(peer, c) as ReceivedCandidate(sender, c). Others are dropped.
//  4. A joined connection that leaves: PeerDisconnected(PeerId(deviceId)) to the user's others.
//  A reconnected client has a new connection and starts again at 1.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Shared;
using Thoth.Json.Net;

namespace Server
{
    public static class ServerApp
    {
        internal static readonly FSharpOption<ExtraCoders> extra = Extra.withUInt64(Extra.withInt64(Extra.empty));

        public static void Main(string[] args) => Build(args).Run();

        /// <summary>The app for the given command line (--urls ...), not started.</summary>
        public static WebApplication Build(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<Store>();
            builder.Services.AddSignalR();
            var app = builder.Build();
            var store = StoreOf(app);
            Map<Unit, string>(app, "apiVersion", _ => ApiVersionModule.API_VERSION);
            Map<Tuple<RegisterModel, DeviceRegistration>, FSharpResult<TokenResult, FSharpList<RegisterError>>>(app, "register", a => store.Register(a.Item1));
            Map<Tuple<LoginModel, DeviceRegistration>, FSharpResult<TokenResult, FSharpList<LoginError>>>(app, "login", a => store.Login(a.Item1));
            Map<Tuple<FSharpOption<string>, EventType>, Unit>(app, "event", a => { store.Events.Enqueue(a); return null; });
            Map<Tuple<string, string, EntryMetadata>, Tuple<Guid, FSharpList<ShareMember>>>(app, "createShare", a => store.CreateShare(a.Item1, a.Item2, a.Item3));
            Map<Tuple<string, Guid, ShareMember>, bool>(app, "addOrUpdateShareMember", a => store.AddOrUpdateShareMember(a.Item1, a.Item2, a.Item3));
            Map<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpMap<Guid, Device>>(app, "getDevicesForUser", a => store.Devices(a.Item1));
            app.MapHub<BridgeHub>("/bridge");
            return app;
        }

        public static Store StoreOf(WebApplication app) => app.Services.GetRequiredService<Store>();

        static void Map<TArg, TRet>(WebApplication app, string field, Func<TArg, TRet> answer)
        {
            var decoder = Decode.Auto.generateDecoder<TArg>(null, extra);
            var encode = Encode.Auto.generateEncoder<TRet>(null, extra, null);
            app.MapPost(Route.builder(nameof(IDefaultApi), field), async (HttpContext context) =>
            {
                var arg = Decode.fromString(decoder, await new StreamReader(context.Request.Body).ReadToEndAsync());
                if (!arg.IsOk) return Results.BadRequest(arg.ErrorValue);
                try { return Results.Text(Encode.toString(0, encode.Invoke(answer(arg.ResultValue))), "application/json"); }
                catch (UnauthorizedAccessException) { return Results.Unauthorized(); }
            });
        }
    }
}

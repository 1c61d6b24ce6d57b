/*
 * Runs remote calls from a peer and writes incoming file chunks, both over a WebRTC data channel.
 * incomingPeerCallback decodes a call's JSON argument to the type that a reflected API record
 * property expects. If decoding fails it replies with an error; otherwise it starts callPeerApi in
 * the background, which invokes that property's function, unboxes its async result and hands the
 * value or exception to sendPeerResponse. writeLoop is a recursive async loop that takes
 * offset-prefixed chunks from a mailbox, writes each at its offset, and flushes and reports once a
 * byte threshold is reached. Small helpers adapt the channel into send functions, turn its close
 * event into an async, and yield a NullStream.
 */
using System;
using System.Reflection;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Reflection;
using Thoth.Json.Net;

namespace FileQuickie
{
    public static partial class CoreState
    {
        /// <summary>
        /// The property's type is a generic function type: its first generic argument is the call's
        /// argument type, and the first generic argument of its second one is the result type
        /// inside the returned async. The returned function does nothing until it is given a
        /// dispatch function, and it builds a new API from the peer and client on each invocation.
        /// </summary>
        static FSharpFunc<FSharpFunc<a, Unit>, Unit> incomingPeerCallback<a>(
            CoreTypes.CoreModel model,
            Guid callbackId,
            string args,
            CoreTypes.Peer peer,
            WebRTC.RTCDataChannelBase dataChannel,
            PropertyInfo propertyInfo
        )
        {
            return FSharpFunc<FSharpFunc<a, Unit>, Unit>.FromConverter(dispatch =>
            {
                // create an API based on our Peer
                var api = PeerAPI.buildApi(peer, Startup.CoreState.client, dispatch);

                // decode to the IPeerAPI's method's first argument type
                var decodeResult =
                    Decode.AutoModule.LowLevel.fromString<object>
                        (args, propertyInfo.PropertyType.GetGenericArguments()[0], null,
                         FSharpOption<ExtraCoders>.Some(Config.extra));

                // if the first argument didn't decode, pass the error back as the response message
                if (decodeResult.IsError)
                {
                    var error = decodeResult.ErrorValue;

                    Console.Out.WriteLine("Error Decoding " + error);

                    // The error reply reuses callbackId so the sender can match it to its pending
                    // call; nothing is invoked for a bad argument.
                    dataChannel.SendPeerMsg(model.Keys.Private,
                        WebRTC.PeerMsg.NewResponseError(callbackId, error));

                    // Null is the Unit value expected from a Unit-returning F# function.
                    return null;
                }

                var data = decodeResult.ResultValue;

                // Delay keeps callPeerApi from running while this callback executes; it runs only
                // when the async is started.
                var call =
                    ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
                        FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(
                            unitVar => callPeerApi(model, callbackId, dataChannel, propertyInfo, api, data)));

                // Start runs the call in the background with the default cancellation token, so
                // this callback returns without waiting for the reply.
                FSharpAsync.Start(call, null);

                return null;
            });
        }

        static FSharpAsync<Unit> callPeerApi(
            CoreTypes.CoreModel model,
            Guid callbackId,
            WebRTC.RTCDataChannelBase dataChannel,
            PropertyInfo propertyInfo,
            CoreTypes.IPeerAPI api,
            object args
        )
        {
            // Reads the function value stored in the API record's field for this property.
            var x = FSharpValue.GetRecordField(api, propertyInfo);

            // The function's concrete type is known only at run time, so its Invoke method is
            // found and called through reflection.
            var m = x.GetType().GetMethod("Invoke");

            var ret =
                m.Invoke(x, new object[] { args });

            // Unbox is made generic on the async's inner result type to turn the typed async into
            // FSharpAsync<object>; for a property of type string -> Async<int>, it is made generic
            // on int.
            var ret2 =
                (FSharpAsync<object>)typeof(CoreTypes.AsyncMethods).GetMethod("Unbox", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(propertyInfo.PropertyType.GetGenericArguments()[1].GetGenericArguments()[0])
                    .Invoke(null, new object[] { ret });

            // catchAsync yields a Result holding either the value or the exception, so a failing
            // API method still produces a response instead of an unhandled error.
            var result = CoreTypes.catchAsync<object>(ret2);

            // result from IPeerAPI method is passed back
            // to sender as PeerResponseMsg
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                result,
                FSharpFunc<FSharpResult<object, Exception>, FSharpAsync<Unit>>.FromConverter(
                    r => sendPeerResponse(model, callbackId, dataChannel, propertyInfo, r)));
        }

        static FSharpFunc<byte[], FSharpAsync<Unit>> sendBinaryAsync(WebRTC.RTCDataChannelBase dataChannel) =>
            FSharpFunc<byte[], FSharpAsync<Unit>>.FromConverter(
                bytes => dataChannel.SendPeerBinary(bytes));

        /// <summary>
        /// Bytes go out as URI-safe base64 text rather than as a binary message.
        /// </summary>
        static FSharpFunc<byte[], FSharpAsync<Unit>> sendStringAsync(WebRTC.RTCDataChannelBase dataChannel) =>
            FSharpFunc<byte[], FSharpAsync<Unit>>.FromConverter(
                bytes => dataChannel.SendMsg(Shared.Security.ToURIBase64(bytes)));

        /// <summary>
        /// Completes when the channel closes by assigning OnClose, which replaces any handler
        /// already set; the error and cancel continuations are never used.
        /// </summary>
        static FSharpAsync<Unit> onclose(WebRTC.RTCDataChannelBase dataChannel) =>
            FSharpAsync.FromContinuations(
                FSharpFunc<Tuple<FSharpFunc<Unit, Unit>,
                    FSharpFunc<Exception, Unit>,
                    FSharpFunc<OperationCanceledException, Unit>>, Unit>.FromConverter(continuations =>
                {
                    var success = continuations.Item1;

                    dataChannel.OnClose =
                        FSharpFunc<Unit, Unit>.FromConverter(unitVar => success.Invoke(null));

                    return null;
                }));

        /// <summary>
        /// Delay makes each run of the async create its own NullStream.
        /// </summary>
        static FSharpAsync<Streams.IStream> nullStreamAsync() =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
                FSharpFunc<Unit, FSharpAsync<Streams.IStream>>.FromConverter(
                    unitVar => ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Streams.IStream>(new Streams.NullStream())));

        /// <summary>
        /// bytesWritten counts payload bytes since the last flush and flushAt is the threshold that
        /// triggers one, while totalBytesRead is a shared ref that keeps its count across flushes.
        /// </summary>
        static FSharpAsync<Unit> writeLoop(
            WebRTC.RTCDataChannelBase dataChannel,
            Streams.IStream writeFileStream,
            FSharpMailboxProcessor<byte[]> inbox,
            FSharpRef<long> totalBytesRead,
            long bytesWritten,
            long flushAt
        )
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;

            return builder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(unitVar =>
            {
                // After a flush the count resets to 0 and the threshold to long.MaxValue, so no
                // further flush happens until another 8-byte message sets a new threshold.
                if (bytesWritten >= flushAt)
                {
                    // flush and tell the sender how much has been written
                    return builder.Bind(
                        writeFileStream.FlushAsync(),
                        FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(flushed =>
                        {
                            // The "!" prefix marks the text as a flush report, followed by a
                            // FlushResponse holding the threshold and the byte count as JSON
                            // indented by 4.
                            dataChannel.Send(
                                "!" + Encode.Auto.toString<CoreTypes.FlushResponse>(
                                    4,
                                    new CoreTypes.FlushResponse(flushAt, bytesWritten),
                                    null,
                                    FSharpOption<ExtraCoders>.Some(Config.extra),
                                    null));

                            return writeLoop(dataChannel, writeFileStream, inbox, totalBytesRead, 0L, long.MaxValue);
                        }));
                }

                return builder.Bind(
                    inbox.Receive(null),
                    FSharpFunc<byte[], FSharpAsync<Unit>>.FromConverter(bytes =>
                    {
                        // a message too short to hold an offset carries nothing to write
                        if (bytes == null || bytes.Length < 8)
                            return writeLoop(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt);

                        // the first 8 bytes hold the little-endian offset
                        long offset = 0;
                        // A message starting 10 27 00 00 00 00 00 00 gives an offset of 0x2710,
                        // which is 10000; a last byte of 0x80 or above shifts into the sign bit,
                        // giving a negative offset.
                        for (var i = 0; i < 8; i++)
                            offset += (long)bytes[i] << (8 * i);

                        // a message with only an offset asks for a flush at that point
                        if (bytes.Length == 8)
                            return writeLoop(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, offset);

                        // an offset before the start of the file cannot be written to
                        if (offset < 0)
                            return writeLoop(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt);

                        // "move" our stream to the offset we're going to write to
                        writeFileStream.Position = offset;

                        // write the non-offset part into the stream
                        return builder.Bind(
                            writeFileStream.WriteAsync(bytes, 8, bytes.Length - 8),
                            FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(written =>
                            {
                                // don't count the 8 offset bytes which
                                // aren't part of the file
                                var newBytesWritten = bytesWritten + (bytes.Length - 8);

                                // A 1032-byte message adds 1024 here, the same amount that is
                                // added to bytesWritten.
                                totalBytesRead.contents = totalBytesRead.contents + (bytes.Length - 8);

                                return writeLoop(dataChannel, writeFileStream, inbox, totalBytesRead, newBytesWritten, flushAt);
                            }));
                    }));
            }));
        }
    }
}

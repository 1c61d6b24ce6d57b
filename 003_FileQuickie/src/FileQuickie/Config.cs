using System;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace FileQuickie
{
    public static class Config
    {
        /// <summary>The server's base URL; init replaces it with the stored setting DevSettingsServer.</summary>
        public static string server = "http://localhost:5000";

        /// <summary>Bytes in one transfer chunk.</summary>
        public static long chunkSize = 16384L;

        /// <summary>
        /// The extra coders of every JSON message between peers, to the server and over IPC. A CoreMsg (its cases may hold
        /// functions) is written as its case name only, and cannot be read back.
        /// </summary>
        public static readonly ExtraCoders extra = Extra.withCustom(FuncConvert.FromFunc<CoreTypes.CoreMsg, Newtonsoft.Json.Linq.JToken>(msg => Encode.@string(msg.GetType().Name)),
            FuncConvert.FromFunc<string, Newtonsoft.Json.Linq.JToken, FSharpResult<CoreTypes.CoreMsg, Tuple<string, ErrorReason>>>((path, json) =>
                Decode.fail<CoreTypes.CoreMsg>("A CoreMsg is sent as its case name only", path, json)), Extra.withUInt64(Extra.withInt64(Extra.empty)));

        /// <summary>How long a listing of the virtual file system is kept before it is read again.</summary>
        public static readonly TimeSpan CONTENT_PATHS_CACHE = TimeSpan.FromSeconds(5);

        static readonly FSharpMap<string, string> mimeTypes = MapModule.OfArray(new[]
        {
            Tuple.Create(".txt", "text/plain"), Tuple.Create(".html", "text/html"), Tuple.Create(".json", "application/json"),
            Tuple.Create(".pdf", "application/pdf"), Tuple.Create(".png", "image/png"), Tuple.Create(".jpg", "image/jpeg"),
            Tuple.Create(".jpeg", "image/jpeg"), Tuple.Create(".gif", "image/gif"), Tuple.Create(".mp3", "audio/mpeg"),
            Tuple.Create(".mp4", "video/mp4"), Tuple.Create(".zip", "application/zip"),
        });

        public static FSharpOption<string> tryFileMimeType(string path) =>
            mimeTypes.TryFind(Path.GetExtension(path ?? "").ToLowerInvariant());

        /// <summary>The last part of a '/' path: "/My Devices/Laptop" gives "Laptop".</summary>
        public static string nameFromPath(string path) => path.TrimEnd('/').Substring(path.TrimEnd('/').LastIndexOf('/') + 1);
    }
}

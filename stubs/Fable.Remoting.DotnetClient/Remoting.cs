// A stand-in for Fable.Remoting.DotnetClient (not served here), written from its callers: it builds a
// record of remote calls such as Shared.IDefaultApi. Each call POSTs its argument as Thoth Auto JSON
// (extra coders int64 and uint64) to baseUrl + routeBuilder(record type name, field name), where the
// field name is the record's camelCase field (its constructor parameter: "login", "apiVersion",
// "event"), and decodes the 200 answer the same way. Any other status, or an answer that does not
// decode, fails the call's async with an exception.
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace Fable.Remoting.DotnetClient
{
    public sealed class RemoteBuilderOptions
    {
        internal RemoteBuilderOptions(string baseUrl, FSharpFunc<string, FSharpFunc<string, string>> routeBuilder) { BaseUrl = baseUrl; RouteBuilder = routeBuilder; }
        internal string BaseUrl { get; }
        internal FSharpFunc<string, FSharpFunc<string, string>> RouteBuilder { get; }
    }

    public static class Remoting
    {
        static readonly HttpClient http = new();
        static readonly FSharpOption<ExtraCoders> extra = Extra.withUInt64(Extra.withInt64(Extra.empty));

        /// <summary>Routes default to "/{typeName}/{methodName}".</summary>
        public static RemoteBuilderOptions createApi(string baseUrl) =>
            new(baseUrl.TrimEnd('/'), FuncConvert.FromFunc<string, string, string>((t, m) => $"/{t}/{m}"));

        /// <summary>Takes the curried form of Shared.Route.builder: FuncConvert.FromFunc&lt;string, string, string&gt;(Route.builder).</summary>
        public static RemoteBuilderOptions withRouteBuilder(FSharpFunc<string, FSharpFunc<string, string>> routeBuilder, RemoteBuilderOptions options) =>
            new(options.BaseUrl, routeBuilder);

        /// <summary>T is an F# record whose every field is FSharpFunc&lt;TArg, FSharpAsync&lt;TRet&gt;&gt;.</summary>
        public static T buildProxy<T>(RemoteBuilderOptions options)
        {
            var ctor = typeof(T).GetConstructors()[0];
            var make = typeof(Remoting).GetMethod(nameof(call), BindingFlags.NonPublic | BindingFlags.Static);
            var fields = Array.ConvertAll(ctor.GetParameters(), p =>
            {
                var url = options.BaseUrl + FSharpFunc<string, string>.InvokeFast(options.RouteBuilder, typeof(T).Name, p.Name);
                var types = p.ParameterType.GetGenericArguments();
                return make.MakeGenericMethod(types[0], types[1].GetGenericArguments()[0]).Invoke(null, new object[] { url });
            });
            return (T)ctor.Invoke(fields);
        }

        static FSharpFunc<TArg, FSharpAsync<TRet>> call<TArg, TRet>(string url)
        {
            var encode = Encode.Auto.generateEncoder<TArg>(null, extra, null);
            var decoder = Decode.Auto.generateDecoder<TRet>(null, extra);
            async Task<TRet> post(TArg arg)
            {
                using var content = new StringContent(Encode.toString(0, encode.Invoke(arg)), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(url, content);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{url}: {(int)response.StatusCode} {body}", null, response.StatusCode);
                var result = Decode.fromString(decoder, body);
                return result.IsOk ? result.ResultValue : throw new FormatException($"{url}: {result.ErrorValue}");
            }
            return FuncConvert.FromFunc<TArg, FSharpAsync<TRet>>(arg =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<TRet>>(_ => FSharpAsync.AwaitTask(post(arg)))));
        }
    }
}

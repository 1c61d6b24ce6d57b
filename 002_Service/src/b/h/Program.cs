/*
 * Maps any exception to an F# async computation that yields the POSIX ENOENT errno, for callers
 * that expect FSharpAsync<Errno> results.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Tasks;
using FileQuickie.Dependencies;
using static FileQuickie.Streams;
using FSharp.Control;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.FSharp.Control;
using Mono.Fuse.NETStandard;
using Mono.Unix;
using Mono.Unix.Native;
using Shared;
using Errno = Mono.Unix.Native.Errno;

namespace b.h
{
	internal static class Linux
	{
		/// <summary>
		/// The exception is ignored, and Task.FromResult gives an already completed task, so
		/// awaiting it returns ENOENT at once.
		/// </summary>
		internal static FSharpAsync<Errno> NoEntryAsync(Exception _arg7)
		{ return FSharpAsync.AwaitTask(Task.FromResult(Errno.ENOENT)); }
	}
}

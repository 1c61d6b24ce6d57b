/*
 * Helpers for a service. The first maps a file path to its mount path through the model's VFS, and
 * the second runs a shell unmount of a fixed mount point. Context hands each managed thread its
 * own stream, built lazily by streamBuilder on the first read of Stream, and disposes every stream
 * it built through the shared StreamDisposer. The curried wrapper classes take a two-argument F#
 * function and apply its arguments one at a time, wrapping each partial result.
 */
using System.Diagnostics;

public static class ServiceHelper
{
  /// <summary>
  /// The root mount "/" maps to an empty string, and any other mount path is returned unchanged.
  /// </summary>
  public static  string  fileNameCleaner(FileQuickie.CoreTypes.CoreModel model, string fileName) {
    // Platform separators are turned into '/' before the lookup, so on Windows "a\b.txt" reaches
    // the VFS as "a/b.txt". Where the separator is already '/', the name passes through as is.
    var normalizedPath =
    (
      System.IO.Path.DirectorySeparatorChar != '/')
    ? fileName.Replace(System.IO.Path.DirectorySeparatorChar, '/')
    : fileName;
    var mountPath = model.VFS.GetMountPathFromNormalizedPath(normalizedPath);
    if (string.Equals(mountPath, "/"))
        return "";
    else
        return mountPath;
  }

  /// <summary>
  /// Runs umount through "/bin/sh -c" and blocks until the shell exits. The command is echoed to
  /// the console before it starts.
  /// </summary>
  public static void  unmountFQ() {
    try {
      System.Console.Out.WriteLine(@"{0} {1}", "/bin/sh", "-c \"umount /mnt/albevex\"");
      var p = new ProcessStartInfo("/bin/sh", "-c \"umount /mnt/albevex\"");
      p.CreateNoWindow = true;
      // Process redirection requires UseShellExecute to be false, and CreateNoWindow keeps the
      // shell from opening a window.
      p.UseShellExecute = false;
      p.RedirectStandardOutput = true;
      p.RedirectStandardError = true;
      var proc = System.Diagnostics.Process.Start(p);
      proc.WaitForExit();
    } catch (System.Exception ex) {
      System.Console.Out.WriteLine(@"Error unmounting");
    }
  }

  [System.Serializable]
  public class Context : System.IDisposable
  {
    /// <summary>
    /// Factory invoked with unit (null) each time a thread without a stream first reads Stream, so
    /// it must return a new stream on every call.
    /// </summary>
    internal Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit,FileQuickie.Streams.IStream> streamBuilder;
    /// <summary>
    /// Maps a managed thread id to that thread's stream, growing by one entry for each distinct
    /// thread that reads Stream.
    /// </summary>
    internal System.Collections.Generic.Dictionary<int,FileQuickie.Streams.IStream> streamsByThread;
    internal string filePath;
    public string FileName {
      get {
        return this.filePath;
      }
    }

    public FileQuickie.Streams.IStream Stream {
      get {
        // Streams are keyed by managed thread id, so each thread reads through its own stream and
        // position. The dictionary is locked, as flushes take it, so two threads missing at once
        // don't race on the check and the Add.
        lock (this.streamsByThread)
          if (this.streamsByThread.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId)) {
            return this.streamsByThread[System.Threading.Thread.CurrentThread.ManagedThreadId];
          } else {
            var newStream = this.streamBuilder.Invoke(null);
            this.streamsByThread.Add(System.Threading.Thread.CurrentThread.ManagedThreadId, newStream);
            // Logs the count after the Add, together with the new thread id. The third thread to
            // arrive, with id 12, prints "Streams: 3, Added thread 12".
            var clo1 = Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit>>,System.IO.TextWriter,Microsoft.FSharp.Core.Unit,Microsoft.FSharp.Core.Unit,System.Tuple<int, int>>("Streams: %i, Added thread %i"));
            clo1.Invoke(this.streamsByThread.Count).Invoke(System.Threading.Thread.CurrentThread.ManagedThreadId);
            return newStream;
          }
      }
    }

    /// <summary>
    /// Passes every stored stream to StreamDisposer through Seq.iter, so any stream handed out
    /// earlier is disposed along with the context.
    /// </summary>
    void System.IDisposable.Dispose()
    {
      var clo1 = this.streamsByThread;
      Microsoft.FSharp.Collections.SeqModule.Iterate(StreamDisposer.Instance, clo1);
      return;
    }
  }

  [System.Serializable]
  internal sealed class IntFunctionWrapper : Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit> {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit> innerFunc;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal IntFunctionWrapper(Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit> innerFunc) {
      this.innerFunc = innerFunc;
    }
    public override  Microsoft.FSharp.Core.Unit Invoke(int arg20)
    {
      return this.innerFunc.Invoke(arg20);
    }
  }

  [System.Serializable]
  internal sealed class CurriedIntFunction : Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit>> {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit>> innerFunc;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal CurriedIntFunction(Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit>> innerFunc) {
      this.innerFunc = innerFunc;
    }
    /// <summary>
    /// Applies the first argument to innerFunc and wraps the resulting one-argument function, so
    /// the second argument then goes through IntFunctionWrapper.Invoke.
    /// </summary>
    public override  Microsoft.FSharp.Core.FSharpFunc<int,Microsoft.FSharp.Core.Unit> Invoke(int arg10)
    {
      var clo2 = this.innerFunc.Invoke(arg10);
      return new IntFunctionWrapper(clo2);
    }
  }

  [System.Serializable]
  internal sealed class StreamDisposer : Microsoft.FSharp.Core.FSharpFunc<System.Collections.Generic.KeyValuePair<int,FileQuickie.Streams.IStream>,Microsoft.FSharp.Core.Unit> {
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal StreamDisposer() {
    }
    /// <summary>
    /// Casts the stream to IDisposable to dispose it. Returning null stands for F# unit.
    /// </summary>
    public override  Microsoft.FSharp.Core.Unit Invoke(System.Collections.Generic.KeyValuePair<int,FileQuickie.Streams.IStream> item)
    {
      ((System.IDisposable)item.Value).Dispose();
      return null;
    }
    /// <summary>
    /// The disposer has no state, so this one instance serves every Context.
    /// </summary>
    internal static readonly StreamDisposer Instance = new StreamDisposer();
  }

  [System.Serializable]
  internal sealed class StringFunctionWrapper : Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit> {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit> innerFunc;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal StringFunctionWrapper(Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit> innerFunc) {
      this.innerFunc = innerFunc;
    }
    public override  Microsoft.FSharp.Core.Unit Invoke(string arg20)
    {
      return this.innerFunc.Invoke(arg20);
    }
  }

  [System.Serializable]
  internal sealed class CurriedStringFunction : Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit>> {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit>> innerFunc;
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal CurriedStringFunction(Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit>> innerFunc) {
      this.innerFunc = innerFunc;
    }
    /// <summary>
    /// Same currying as CurriedIntFunction but for strings: applies the first string, then wraps
    /// the result in StringFunctionWrapper for the second.
    /// </summary>
    public override  Microsoft.FSharp.Core.FSharpFunc<string,Microsoft.FSharp.Core.Unit> Invoke(string arg10)
    {
      var clo2 = this.innerFunc.Invoke(arg10);
      return new StringFunctionWrapper(clo2);
    }
  }
}

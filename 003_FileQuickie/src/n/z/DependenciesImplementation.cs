/*
 * Holds one shared instance for each of four dependency interfaces; each is created once when the
 * class is initialized, so every reader of a field gets the same object.
 */
using System.Diagnostics;


namespace n.z
{
  internal static class DependenciesImplementation
  {
    /// <summary>
    /// Never hides this field from debugger variable views without changing how code reads it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly global::FileQuickie.Dependencies.IED25519 Ed25519 = new global::FileQuickie.DependenciesImplementation.ajn();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly global::FileQuickie.Dependencies.IMD5 Md5 = new global::FileQuickie.DependenciesImplementation.ajo();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly global::FileQuickie.Dependencies.IAES Aes = new global::FileQuickie.DependenciesImplementation.ajp();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly global::FileQuickie.Dependencies.IZip Zip = new global::FileQuickie.DependenciesImplementation.akp();
  }
}

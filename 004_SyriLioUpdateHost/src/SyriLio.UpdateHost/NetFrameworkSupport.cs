namespace System.Runtime.CompilerServices;

// net48 does not ship the marker type that C# records and init accessors need.
internal static class IsExternalInit;

// Stand-in for Marshal.ReleaseComObject, which Mono refuses for objects that are not real COM
// objects. Compiled only into the non-Windows build, where it shadows the framework class
// (CS0436) so that the program's ReleaseComObject calls succeed on the Outlook stand-in.
namespace System.Runtime.InteropServices;

internal static class Marshal
{
    public static int ReleaseComObject(object comObject) => 0;
}

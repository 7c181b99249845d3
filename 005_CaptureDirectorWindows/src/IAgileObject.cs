using System.Runtime.InteropServices;

namespace CaptureDirector.Windows;

public sealed partial class ProcessAudioCapture
{
    /// <summary>
    /// COM marker (IAgileObject, objidl.h) telling the audio engine the activation handler may be
    /// called from any apartment. It has no members; the BCL does not declare it.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The library's own texts for Windows Imaging Component error codes.
/// </summary>
internal static unsafe class WicErrorMessages
{
    static readonly Dictionary<int, IntPtr> s_texts = new Dictionary<int, IntPtr>();

    /// <summary>
    /// Returns the text for a WIC HRESULT as a null-terminated string kept for the life of the
    /// process, or null for a code without one.
    /// </summary>
    internal static char* GetErrorMessage(int hr)
    {
        string text = (uint)hr switch
        {
            0x88982F04 => "The operation is not valid in the current state.",
            0x88982F05 => "A value is out of range.",
            0x88982F07 => "The image format is unknown.",
            0x88982F0C => "The component is not initialized.",
            0x88982F0D => "The bitmap is already locked.",
            0x88982F45 => "The image has no palette.",
            0x88982F49 => "The source rectangle does not match the image size.",
            0x88982F50 => "No imaging component was found for this image.",
            0x88982F51 => "The image size is out of range.",
            0x88982F60 => "The image data is corrupt.",
            0x88982F61 => "The image header is corrupt.",
            0x88982F62 => "The requested frame does not exist.",
            0x88982F70 => "The image stream data is corrupt.",
            0x88982F72 => "The image stream could not be read.",
            0x88982F80 => "The pixel format is not supported.",
            0x88982F81 => "The operation is not supported.",
            0x88982F8C => "The buffer is too small.",
            _ => null
        };
        if (text == null)
            return null;
        lock (s_texts)
        {
            IntPtr p;
            if (!s_texts.TryGetValue(hr, out p))
                s_texts[hr] = p = Marshal.StringToHGlobalUni(text);
            return (char*)p;
        }
    }
}

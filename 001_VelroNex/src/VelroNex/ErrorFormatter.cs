/*
 * Builds short, parenthesised descriptions of values such as bitmaps, streams, URIs, HRESULTs,
 * pointers, byte buffers and rectangles for use in error text. Every reference-type overload
 * returns a fixed "null" text for a null argument instead of throwing. Stream and URI values are
 * routed to the more specific file forms where they apply. HRESULT text comes from the library's
 * own message table when that table has an entry, and from COMException otherwise.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace VelroNex
{
    class ErrorFormatter
    {
        public static string FromBitmapSource(Core.LfBitmapSource obj)
        {
            if (obj == null)
                return "(BitmapSource: null)";
            return (string.Format("(BitmapSource: width {0}, height {1}, format {2})",
                obj.PixelWidth, obj.PixelHeight, obj.Format));
        }

        public static string FromBitmapSource(System.Windows.Media.Imaging.BitmapSource obj) 
        {
            if (obj == null)
                return "(BitmapSource: null)";
            return (string.Format("(BitmapSource: width {0}, height {1}, format {2})",
                obj.PixelWidth, obj.PixelHeight, obj.Format));
        }

        public static string FromFileStream(FileStream obj)
        {
            if (obj == null)
                return "(FileStream: null)";
            // Length is read only when CanSeek is true, so a stream that cannot seek shows
            // "unknown".
            return (string.Format("(FileStream: name {0}, length {1})", obj.Name, obj.CanSeek ? obj.Length.ToString() : "unknown"));
        }

        public static string FromStream(Stream obj)
        {
            if (obj == null)
                return "(Stream: null)";
            // File streams are described with their name by FromFileStream; any other stream shows
            // only its length.
            FileStream fs = obj as FileStream;
            if (fs != null)
                return FromFileStream(fs);
            // Length throws NotSupportedException on streams that cannot seek, so theirs is shown as unknown.
            return (string.Format("(Stream: length {0})", obj.CanSeek ? obj.Length.ToString() : "unknown"));
        }

        public static string FromUri(Uri obj)
        {
            if (obj == null)
                return "(Uri: null)";
            // A file URI with a non-empty local path is shown as a plain path; every other URI is
            // shown through ToString.
            if (obj.IsFile) 
            {
                string localPath = obj.LocalPath;
                if (localPath.Length > 0)
                    return FromLocalPath(localPath);
            }
            return (string.Format("(Uri: \"{0}\")", obj.ToString()));
        }

        public static string FromLocalPath(string obj)
        {
            if (obj == null)
                return "(File: null)";
            return (string.Format("(File: \"{0}\")", obj));
        }

        public static string FromTypeInfo(Type type)
        {
            if (type == null)
                return "(TypeInfo: null)";
            // Only the short type name appears, without its namespace.
            return "(Object: type " + type.Name + ")";
        }

        public static string FromFrameIndex(int frameIndex)
        {
            return "(frameIndex: " + frameIndex + ")";
        }

        public static unsafe string FromHR(int hr)
        {
            StringBuilder message = new StringBuilder();
            // A non-null pointer from the table is used as the message text; for example, hr -1 is
            // shown as "0xFFFFFFFF" followed by that text.
            char* messageText = WicErrorMessages.GetErrorMessage(hr);
            if (messageText != null)
            {
                message.Append("(HRESULT: 0x");
                message.Append(((uint)hr).ToString("X8"));
                message.Append(" : ");
                message.Append(new string(messageText));
                message.Append(")");
                return message.ToString();
            }

            // When the table has no entry, the message is taken from a COMException built for the
            // same code.
            COMException ex = new COMException("", hr);

            message.Append("(HRESULT: 0x");
            message.Append(((uint)hr).ToString("X8"));
            message.Append(" : ");
            message.Append(ex.Message);
            message.Append(")");
            return message.ToString();
        }

        public static string FromIntPtr(IntPtr p)
        {
            long value = p.ToInt64();
            // ToInt64 always gives 16 hex digits, so the text has the same width on 32-bit and
            // 64-bit processes.
            return "(IntPtr " + (value.ToString("X16")) + ")";
        }

        public static unsafe string FromNativeByteBuffer(byte* p, int length)
        {
            if (p == null)
                return "(Byte[]: null)";

            if (length < 0)
                return string.Format("(Byte[]: invalid length: {0})", length);

            if (length == 0)
                return "(Byte[]: length 0)";

            // A single byte gets its own wording, because the general form below prints a list.
            if (length == 1)
                return "(Byte[]: length 1, first byte " + (*p) + ")";

            // At most 16 bytes are shown, e.g. a length of 40 prints "first 16 bytes".
            int copyLen = (length > 16) ? 16 : length;

            // Maximum capacity is also 144; the longest possible text is about 122 characters (a
            // 10-digit length and 16 three-digit bytes), so it fits.
            StringBuilder sb = new StringBuilder(144, 144);
            sb.Append("(Byte[]: length ");
            sb.Append(length);
            sb.Append(", first ");
            sb.Append(copyLen);
            sb.Append(" bytes ");
            sb.Append(* p);

            for (int i = 1; i < copyLen; ++i)
            {
                sb.Append(", ");
                sb.Append(*(p + i));
            }
            sb.Append(")");
            return sb.ToString();
        }

        public static string FromRect(Rect rect)
        {
            StringBuilder result = new StringBuilder();

            result.Append("(Rect: x ");
            // Append(double) formats the coordinates with the current culture, so the decimal
            // separator follows the thread's settings.
            result.Append(rect.X);
            result.Append(", y ");
            result.Append(rect.Y);
            result.Append(", width ");
            result.Append(rect.Width);
            result.Append(", height ");
            result.Append(rect.Height);
            result.Append(")");

            return result.ToString();
        }

        public static string FromRect(Int32Rect rect)
        {
            StringBuilder result = new StringBuilder();

            result.Append("(Int32Rect: x ");
            result.Append(rect.X);
            result.Append(", y ");
            result.Append(rect.Y);
            result.Append(", width ");
            result.Append(rect.Width);
            result.Append(", height ");
            result.Append(rect.Height);
            result.Append(")");

            return result.ToString();
        }
    }
}

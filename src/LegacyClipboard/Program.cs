/*
 * Reads all of standard input as base64, decodes it as UTF-8 and places the text on the clipboard
 * in up to three formats during one open, empty and close session. It returns 0 on success and 1
 * on any failure. Set copies each NUL-terminated byte array into movable global memory and hands
 * it to the clipboard. Rtf builds the RTF body from the Windows-1252 bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UniToAnu;

// Puts Anu text on the Windows clipboard in the legacy formats: CF_TEXT (Windows-1252 bytes, the Anu fonts are ANSI fonts),
// CF_UNICODETEXT and, with an alignment (left, center, right), "Rich Text Format". Input: base64 of UTF-8 text. Args: [alignment].
internal static class LegacyClipboard
{
    private const uint CfText = 1, CfUnicodeText = 13, GmemMoveable = 2;

    private static int Main(string[] args)
    {
        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(Console.In.ReadToEnd()));
            var ansi = Encoding.GetEncoding(1252);
            // This return comes before the try, so CloseClipboard runs only when the open
            // succeeded.
            if (!OpenClipboard(IntPtr.Zero)) return 1;
            try
            {
                // Emptying drops every format already on the clipboard, so a paste never mixes
                // stale data with these formats.
                if (!EmptyClipboard()) return 1;
                Set(CfText, ansi.GetBytes(text + "\0"));
                Set(CfUnicodeText, Encoding.Unicode.GetBytes(text + "\0"));
                // Rtf gets the ANSI bytes without a terminator, and the NUL is appended to the
                // finished ASCII string instead.
                if (args.Length > 0) Set(RegisterClipboardFormat("Rich Text Format"), Encoding.ASCII.GetBytes(Rtf(ansi.GetBytes(text), args[0]) + "\0"));
            }
            finally { CloseClipboard(); }
            return 0;
        }
        catch { return 1; }
    }

    private static void Set(uint format, byte[] bytes)
    {
        var memory = GlobalAlloc(GmemMoveable, (UIntPtr)bytes.Length);
        if (memory == IntPtr.Zero) throw new OutOfMemoryException();
        Marshal.Copy(bytes, 0, GlobalLock(memory), bytes.Length);
        // Once SetClipboardData succeeds, the system owns this memory, so it is not freed here.
        GlobalUnlock(memory);
        if (SetClipboardData(format, memory) == IntPtr.Zero) throw new ExternalException("SetClipboardData failed.");
    }

    private static string Rtf(byte[] bytes, string alignment)
    {
        // Any alignment other than center or right, misspellings included, falls back to left.
        var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\pard" + alignment switch { "center" => @"\qc ", "right" => @"\qr ", _ => @"\ql " });
        foreach (var b in bytes)
            rtf.Append(b switch { (byte)'\\' or (byte)'{' or (byte)'}' => "\\" + (char)b, (byte)'\n' => @"\par ", (byte)'\r' => "", < 32 or > 126 => $@"\'{b:x2}", _ => ((char)b).ToString() });
        return rtf.Append('}').ToString();
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr memory);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
}

using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Pip {
    internal enum CopyKind {
        None, Link, Number, Code, LongText
    }

    /// <summary>
    /// Holds the sorted kinds that CopyKind names, alongside the fox's own poses.
    /// </summary>
    internal enum Sprite {
        Stand, StepA, StepB, Sit, Held, Fly, Sleep, Eat, Land, Link, Number, Code, LongText
    }
    internal enum Speech { Hello, Link, Number, Code, LongText, Feed }
    internal enum Symbol { Paw, Link, Number, Code, Paper, Biscuit, Moon, Sun, Power }

    /// <summary>
    /// Tells Pet, once a copy, what kind of text was copied.
    /// </summary>
    internal sealed class ClipboardListener : IDisposable {
        private readonly IntPtr window;
        private uint lastRead;
        private bool changed;
        private double due = double.NaN;

        internal ClipboardListener(IntPtr window) {
            this.window = window;
            Native.AddClipboardFormatListener(window);
            // What was on the clipboard before Pip started counts as read.
            lastRead = Native.GetClipboardSequenceNumber();
        }

        internal void Changed() { changed = true; }

        internal CopyKind Check(double now) {
            if (!changed) return CopyKind.None;
            // The copying program may still hold the clipboard, so the read waits 0.12 s after
            // the change is seen and is retried until 1.5 s after that.
            if (double.IsNaN(due)) due = now + 0.12;
            if (now < due) return CopyKind.None;
            uint sequence = Native.GetClipboardSequenceNumber();
            if (sequence == lastRead) { changed = false; due = double.NaN; return CopyKind.None; }
            string text;
            if (!TryRead(out text)) {
                if (now >= due + 1.5) { changed = false; due = double.NaN; }
                return CopyKind.None;
            }
            lastRead = sequence;
            changed = false;
            due = double.NaN;
            return Kind(text);
        }

        private bool TryRead(out string text) {
            text = null;
            if (!Native.OpenClipboard(window)) return false;
            try {
                // 13 is CF_UNICODETEXT.
                if (!Native.IsClipboardFormatAvailable(13)) return true;
                IntPtr memory = Native.GetClipboardData(13);
                IntPtr data = memory == IntPtr.Zero ? IntPtr.Zero : Native.GlobalLock(memory);
                if (data == IntPtr.Zero) return true;
                try {
                    // The text ends at its NUL or at the end of the block, whichever comes first.
                    int chars = (int)(Native.GlobalSize(memory).ToUInt64() / 2);
                    text = Marshal.PtrToStringUni(data, chars).Split('\0')[0];
                } finally {
                    Native.GlobalUnlock(memory);
                }
                return true;
            } finally {
                Native.CloseClipboard();
            }
        }

        private static CopyKind Kind(string text) {
            if (text == null) return CopyKind.None;
            text = text.Trim();
            if (Regex.IsMatch(text, @"^(https?://|ftp://|www\.)\S+$", RegexOptions.IgnoreCase)) return CopyKind.Link;
            if (Regex.IsMatch(text, @"^[+-]?[\d.,' ]*\d[\d.,' ]*%?$")) return CopyKind.Number;
            if (Regex.IsMatch(text, @"[{}]|;\s*$|=>|\(\)|==|</", RegexOptions.Multiline)) return CopyKind.Code;
            return text.Length >= 280 ? CopyKind.LongText : CopyKind.None;
        }

        public void Dispose() { Native.RemoveClipboardFormatListener(window); }
    }
}

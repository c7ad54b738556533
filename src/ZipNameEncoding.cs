/*
 * This Encoding subclass sends all decoding through Decode and all encoding through UTF-8. The
 * fallback decoders are resolved once, when the type is first initialized. Strict UTF-8 is tried
 * first, then strict GBK when the runtime provides code page 936, then a lenient OEM decoder that
 * falls back to page 437. If neither page is available, each byte becomes the char with the same
 * value. Because the decoding overrides call Decode, one name yields the same text through every
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenviZa.Client
{
    // Decoding for ZIP entry names. Names are tried as strict UTF-8 first,
    // then as strict GBK (code page 936), and finally as the OEM code page
    // with a replacement character. They are never decoded to "?".
#pragma warning disable SYSLIB0001
    public sealed class ZipNameEncoding : Encoding
    {
        /// <summary>
        /// Throwing on invalid bytes makes a DecoderFallbackException, which Decode catches to move
        /// on to the next candidate.
        /// </summary>
        private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);
        private static readonly Encoding GbkStrict = TryGet(936, true);
        /// <summary>
        /// Static initializers run in textual order, so Oem must be resolved before OemLenient
        /// reads it.
        /// </summary>
        private static readonly int Oem = ResolveOem();
        /// <summary>
        /// When both page lookups return null, this stays null and Decode maps bytes directly.
        /// </summary>
        private static readonly Encoding OemLenient =
            (TryGet(Oem, false)) ?? TryGet(437, false);

        public static readonly ZipNameEncoding Instance = new ZipNameEncoding();

        /// <summary>
        /// This Windows API returns the system OEM code page.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetOEMCP();

        private ZipNameEncoding() { }

        // The OEM code page used as the last fallback.
        public static int OemCodePage
        {
            // This still reports 437 when no lenient decoder loaded, even though Decode then maps
            // bytes directly.
            get { return OemLenient == null ? 437 : OemLenient.CodePage; }
        }

        public static string Decode(byte[] bytes, int index, int count)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // Comparing index with bytes.Length - count avoids the overflow that index + count
            // could cause.
            if (index < 0 || count < 0 || index > bytes.Length - count)
                throw new ArgumentOutOfRangeException("index");

            try { return Utf8Strict.GetString(bytes, index, count); }
            catch (DecoderFallbackException) { }
            if (GbkStrict != null)
            {
                try { return GbkStrict.GetString(bytes, index, count); }
                catch (DecoderFallbackException) { }
            }
            if (OemLenient != null)
                return OemLenient.GetString(bytes, index, count);
            // Last resort: bytes 0 to 255 become chars U+0000 to U+00FF.
            var chars = new char[count];
            for (int i = 0; i < count; i++) chars[i] = (char)bytes[index + i];
            return new string(chars);
        }

        public override string GetString(byte[] bytes, int index, int count)
        {
            return Decode(bytes, index, count);
        }
        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            // The count comes from a full decode, so it always matches GetChars for the same
            // bytes.
            return Decode(bytes, index, count).Length;
        }
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount,
                                     char[] chars, int charIndex)
        {
            if (chars == null) throw new ArgumentNullException("chars");
            string s = Decode(bytes, byteIndex, byteCount);
            // The decoded length is known only after decoding, so space in chars is checked here
            // rather than beforehand.
            if (charIndex < 0 || charIndex > chars.Length - s.Length)
                throw new ArgumentException("chars is too small", "chars");
            s.CopyTo(0, chars, charIndex, s.Length);
            return s.Length;
        }
        public override int GetMaxCharCount(int byteCount)
        {
            if (byteCount < 0) throw new ArgumentOutOfRangeException("byteCount");
            return byteCount + 1;
        }

        // Encoding always goes through UTF-8.
        public override int GetByteCount(char[] chars, int index, int count)
        {
            return UTF8.GetByteCount(chars, index, count);
        }
        public override int GetBytes(char[] chars, int charIndex, int charCount,
                                     byte[] bytes, int byteIndex)
        {
            return UTF8.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
        }
        public override int GetMaxByteCount(int charCount)
        {
            return UTF8.GetMaxByteCount(charCount);
        }

        private static Encoding TryGet(int codePage, bool strict)
        {
            try
            {
                // Strict mode throws in both directions. Lenient mode turns undecodable bytes into
                // U+FFFD and unencodable chars into '?'.
                if (strict)
                    return Encoding.GetEncoding(codePage,
                        EncoderFallback.ExceptionFallback,
                        DecoderFallback.ExceptionFallback);
                return Encoding.GetEncoding(codePage,
                    new EncoderReplacementFallback("?"),
                    new DecoderReplacementFallback("\uFFFD"));
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        private static int ResolveOem()
        {
            // Ask the OS for its OEM code page.
            try
            {
                // Values outside 1 to 65535 are ignored and 437 is used instead.
                var codePage = GetOEMCP();
                if (codePage > 0 && codePage < 65536) return (int)codePage;
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            return 437;  // true OEM default on a US install
        }
    }
#pragma warning restore SYSLIB0001
}

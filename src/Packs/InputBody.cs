/*
 * Pairs a stream with an optional owner object and a Start value, and disposes both stream and
 * owner when released.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Web.Script.Serialization;
namespace FenviZa.Client.Packs
{
  public sealed class InputBody : IDisposable {
    public Stream Body;
    public long Start;
    public IDisposable Owner;
    public void Dispose() {
      // Each disposal has its own try, so a stream that throws still lets the owner be disposed,
      // and exceptions from either are discarded.
      try { if (Body != null) Body.Dispose(); } catch {}
      try { if (Owner != null) Owner.Dispose(); } catch {}
    }
  }
}

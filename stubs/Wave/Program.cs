/*
 * Stand-in for the Wave browser: the browser is a host program that is not rebuilt in this
 * repository. The installer ships this Wave.exe and app/index.html in WavePayload.zip. It writes
 * that it is the stand-in and the full path of its app/index.html, then exits.
 */
using System;
using System.IO;

namespace WaveStub
{
  static class Program
  {
    static int Main()
    {
      Console.WriteLine("Wave stand-in: " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "index.html"));
      return 0;
    }
  }
}

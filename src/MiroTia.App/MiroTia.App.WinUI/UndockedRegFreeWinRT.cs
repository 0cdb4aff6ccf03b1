/*
 * Exposes one native Windows App Runtime export to managed code through P/Invoke, returning its
 * raw Int32 status.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
  using System;
  using System.Runtime.InteropServices;

  internal static class NativeMethods
  {
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern Int32 WindowsAppRuntime_EnsureIsLoaded();
  }
}

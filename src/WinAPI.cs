/*
 * Collects P/Invoke declarations and constants for Win32 calls: system parameters and metrics from
 * user32, file handles and device power state from kernel32, COM security setup from ole32, and
 * network status from sensapi. The constants are plain values passed as arguments to these
 * functions. The level editor uses GetSystemMetrics with SM_CXVSCROLL to get the width of a
 * vertical scrollbar.
 */
namespace AlphaTrayPan
{
  using System;
  using System.Runtime.InteropServices;
  using System.Windows.Forms;


  public class WinAPI
  {
    /// <summary>
    /// A SystemParametersInfo action that reports through lpvParam whether a screen saver is
    /// running.
    /// </summary>
    public const int SPI_GETSCREENSAVERRUNNING  = 114;
    /// <summary>
    /// CreateFile access, share and creation values. OPEN_EXISTING makes the call fail when the
    /// file does not already exist.
    /// </summary>
    public const uint GENERIC_READ              = 0x80000000;
    public const uint FILE_SHARE_READ           = 0x00000001;
    public const uint FILE_SHARE_WRITE          = 0x00000002;
    public const uint OPEN_EXISTING             = 3;
    /// <summary>
    /// Authentication levels for the dwAuthnLevel argument of CoInitializeSecurity, in rising order
    /// from the default up to full packet privacy.
    /// </summary>
    public const int RPC_C_AUTHN_LEVEL_DEFAULT  = 0;
    public const int RPC_C_AUTHN_LEVEL_NONE     = 1;
    public const int RPC_C_AUTHN_LEVEL_CONNECT  = 2;
    public const int RPC_C_AUTHN_LEVEL_CALL     = 3;
    public const int RPC_C_AUTHN_LEVEL_PKT      = 4;
    public const int RPC_C_AUTHN_LEVEL_PKT_INTEGRITY  = 5;
    public const int RPC_C_AUTHN_LEVEL_PKT_PRIVACY    = 6;
    /// <summary>
    /// Impersonation levels for the dwImpLevel argument of CoInitializeSecurity.
    /// </summary>
    public const int RPC_C_IMP_LEVEL_DEFAULT          = 0;
    public const int RPC_C_IMP_LEVEL_ANONYMOUS        = 1;
    public const int RPC_C_IMP_LEVEL_IDENTIFY         = 2;
    public const int RPC_C_IMP_LEVEL_IMPERSONATE      = 3;
    public const int RPC_C_IMP_LEVEL_DELEGATE         = 4;

    /// <summary>
    /// GetSystemMetrics indices for the vertical scrollbar width and the horizontal scroll thumb
    /// width, both in pixels.
    /// </summary>
    public const int SM_CXVSCROLL                     = 2;
    public const int SM_CXHTHUMB                      = 10;

    /// <summary>
    /// With SetLastError set, Marshal.GetLastWin32Error can report why a call failed.
    /// </summary>
    [DllImport( "user32.dll",
       SetLastError = true, CharSet = CharSet.Auto )]
    public static extern int SystemParametersInfo(
      int uAction, int uParam, out int lpvParam, int fuWinIni );

    [DllImport( "user32.dll" )]
    public static extern int GetSystemMetrics( int nIndex );

    [DllImport("Kernel32.dll")]
    public static extern System.IntPtr CreateFile(
      string filename, uint desiredAccess,
      uint shareMode, IntPtr attributes,
      uint creationDisposition,
      uint flagsAndAttributes,
      IntPtr templateFile );

    /// <summary>
    /// Takes a device handle, such as one returned by CreateFile, and reports through fOn whether
    /// the device is powered on.
    /// </summary>
    [DllImport("Kernel32.dll")]
    public static extern bool GetDevicePowerState(
      IntPtr hDevice, out bool fOn );

    [DllImport( "ole32.dll" )]
    public static extern int CoInitializeSecurity(IntPtr pVoid, int    
      cAuthSvc, SOLE_AUTHENTICATION_SERVICE[] asAuthSvc,
      IntPtr pReserved1, uint dwAuthnLevel, uint dwImpLevel,  
      IntPtr pAuthList, uint dwCapabilities, IntPtr pReserved3);

    /// <summary>
    /// Sequential layout and BStr marshalling make this struct match the native authentication
    /// service structure passed to CoInitializeSecurity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SOLE_AUTHENTICATION_SERVICE
    {
      public int dwAuthnSvc;
      public int dwAuthzSvc;
      [MarshalAs(UnmanagedType.BStr)]
      public string pPrincipalName;
      public int hr;
    }

    /// <summary>
    /// Returns whether a network connection is present, and flags reports the connection type.
    /// </summary>
    [DllImport( "sensapi.dll" )]
    public static extern bool IsNetworkAlive(out int flags);
  }
}

/*
 * Starts the Windows Forms app with Form1 and provides static helpers for native interop. These
 * cover a flag set through set_vars, copying a managed string into a native string held in
 * unmanaged memory, and reading hexadecimal text from zero-terminated byte buffers, which depends
 * on strlength and getHexDigit.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class Module1 {
    /// <summary>
    /// Written by set_vars when its switch code is 1; any nonzero value makes it true.
    /// </summary>
    internal static bool th_escape;

    [STAThread]
    internal static int Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run blocks until Form1 closes, so 0 is returned only after the window is gone.
        Application.Run(new CppCLRWinFormsProject.Form1());
        return 0;
    }

    /// <summary>
    /// Switch codes other than 1 are ignored.
    /// </summary>
    internal static void set_vars(int sw, int val) {
        switch (sw)
        {
        case 1:
            th_escape = val != 0;
            break;
        }
    }

    internal static void teste_ftdi()
    {
    }

    /// <summary>
    /// Stores only the low 8 bits, so 300 becomes 44.
    /// </summary>
    internal static unsafe void longtoc(sbyte* Dest, int Source)
    {
      *Dest = (sbyte) Source;
    }

    internal static int soma(int a, int b)
    {
      return a + b;
    }

    internal static unsafe void MarshalString(string s, std.basic_string* os)
    {
      // The ANSI copy lives in unmanaged memory and is freed only after assign has used it.
      IntPtr chars = Marshal.StringToHGlobalAnsi(s);
      assign(os, (sbyte*) chars.ToPointer());
      Marshal.FreeHGlobal(chars);
    }

    // Assigns the native string: copies the characters and their terminating zero into storage
    // that os holds, so they outlive the caller's buffer.
    internal static unsafe void assign(std.basic_string* os, sbyte* chars)
    {
      // The + 1 covers the terminating zero: for "ab", 3 bytes are allocated and copied.
      int size = Module1.strlength(chars) + 1;
      os->chars = (sbyte*) Marshal.AllocHGlobal(size).ToPointer();
      Buffer.MemoryCopy(chars, os->chars, size, size);
    }

    internal static unsafe bool _PassThruSetProgrammingVoltage(sbyte* str)
    {
      return false;
    }

    internal static byte parse_hex(sbyte c)
    {
      // Casting to byte makes characters below '0' wrap to large values, so one comparison checks
      // both ends of the range; for 'B' (66), 66 - 65 = 1 passes and 66 - 55 gives 11.
      if ((byte) (c - 48) <= 9)
        return (byte) (c - 48);
      if ((byte) (c - 65) <= 5)
        return (byte) (c - 55);
      if ((byte) (c - 97) <= 5)
        return (byte) (c - 87);
      // A character that is not a hex digit ends the process through the C runtime's abort.
      Module1.abort();
      return 0;
    }

    internal static unsafe long atoiHex(sbyte* str)
    {
      int length = Module1.strlength(str);
      // Input longer than 7 characters returns 0 instead of a value.
      if (length > 7)
        return 0;
      long value = 0;
      for (int i = 0; i < length; i++)
        value = value * 16 + Module1.getHexDigit(str[i]);
      return value;
    }

    internal static unsafe int strlength(sbyte* str)
    {
      int num = 0;
      // An empty string returns 0 without reading past its first byte.
      if (*str != 0)
      {
        do
          ;
        while (*(str + ++num) != 0);
      }
      return num;
    }

    internal static int getHexDigit(sbyte str)
    {
      // Upper and lower case letters map to the same values; anything else returns 0 rather than
      // aborting as parse_hex does.
      switch (str)
      {
        case 48:
          return 0;
        case 49:
          return 1;
        case 50:
          return 2;
        case 51:
          return 3;
        case 52:
          return 4;
        case 53:
          return 5;
        case 54:
          return 6;
        case 55:
          return 7;
        case 56:
          return 8;
        case 57:
          return 9;
        case 65:
          return 10;
        case 66:
          return 11;
        case 67:
          return 12;
        case 68:
          return 13;
        case 69:
          return 14;
        case 70:
          return 15;
        case 97:
          return 10;
        case 98:
          return 11;
        case 99:
          return 12;
        case 100:
          return 13;
        case 101:
          return 14;
        case 102:
          return 15;
        default:
          return 0;
      }
    }

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void abort();
  }

namespace std
{
  // The native string that MarshalString fills.
  internal unsafe struct basic_string
  {
    internal sbyte* chars;
  }
}

/*
 * xUnit checks, in an unsafe class, of Module1's helpers through pointers: MarshalString, set_vars
 * and its th_escape flag, and the hex readers atoiHex, parse_hex and getHexDigit.
 */
using System;
using System.Text;
using Xunit;

public unsafe class Module1Tests
{
    [Fact]
    public void MarshalStringKeepsItsCopyAfterTheAnsiBufferIsFreed()
    {
        std.basic_string os = new std.basic_string();
        Module1.MarshalString("ABC", &os);
        Assert.Equal("ABC", new string(os.chars));
    }

    [Fact]
    public void SetVarsSetsThEscapeOnlyForSwitchOne()
    {
        Module1.th_escape = false;
        Module1.set_vars(2, 1);
        Assert.False(Module1.th_escape);
        Module1.set_vars(1, 1);
        Assert.True(Module1.th_escape);
    }

    [Fact]
    public void AtoiHexReadsUpToSevenDigits()
    {
        // "1aF" is 1*256 + 10*16 + 15 = 431. Eight digits give 0, while the empty string also
        // gives 0.
        Assert.Equal(431, AtoiHex("1aF"));
        Assert.Equal(0, AtoiHex(""));
        Assert.Equal(0, AtoiHex("12345678"));
    }

    [Fact]
    public void HexDigitsAreReadInBothCases()
    {
        foreach (char c in "0123456789ABCDEFabcdef")
        {
            int expected = Convert.ToInt32(c.ToString(), 16);
            Assert.Equal(expected, Module1.parse_hex((sbyte)c));
            Assert.Equal(expected, Module1.getHexDigit((sbyte)c));
        }
    }

    private static long AtoiHex(string text)
    {
        // The ASCII bytes get a NUL appended and are pinned, so the pointer stays valid while
        // atoiHex runs.
        fixed (byte* chars = Encoding.ASCII.GetBytes(text + "\0"))
        {
            return Module1.atoiHex((sbyte*)chars);
        }
    }
}

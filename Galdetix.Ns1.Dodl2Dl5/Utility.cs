/*
 * Writes a value as a two-byte integer, high byte first, at indexes position*2+offset and the one
 * after it.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

public static class Utility
{
    public static void Set2ByteValue(double value, byte[] buffer, int position, int offset = 0, bool isDouble = true)
    {
        // With isDouble the value is scaled by 10, so 94.5 becomes 945 and is written as 0x03
        // 0xB1. Scaled values outside −32768..32767 throw OverflowException.
        var coef = isDouble ? 10 : 1;
        var valueShort = Convert.ToInt16(value * coef);
        buffer[position * 2 + offset] = (byte)((valueShort >> 8) & 0xFF);
        buffer[position * 2 + 1 + offset] = (byte)(valueShort & 0xFF);
    }
}

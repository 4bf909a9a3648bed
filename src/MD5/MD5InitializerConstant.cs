/*
 * Holds the four fixed 32-bit starting words of an MD5 state as unsigned values.
 */
using System;

namespace MD5
{
  enum MD5InitializerConstant : UInt32
  {
    A = 0x67452301,
    B = unchecked((UInt32)0xefcdab89),
    C = 0x98badcfe,
    D = 0x10325476
  }
}

/*
 * Enumerates the codings a serialized value can use; explicit numbers keep each member's value
 * fixed if the declaration order changes.
 */
using System;
using System.Collections.Generic;

namespace Serializer
{
    public enum Coding
    {
        ReservedBytes = 0,
        BooleanByte = 1,
        Byte = 2,
        Integer2 = 3,
        Integer3 = 4,
        Integer4 = 5,
        Integer6 = 6,
        Bytes = 7,
        LengthAndBytes = 8,
        Array = 9,
        Struct = 10,
        Length2AndBytes = 11,
        DateTime01012001 = 12,
        NullableDateTime01012001 = 13,
        BooleanBit = 14,
        /// <summary>
        /// Bits1 to Bits7 are consecutive, so BitsN is 14 plus N; Bits3 is 17.
        /// </summary>
        Bits1 = 15,
        Bits2 = 16,
        Bits3 = 17,
        Bits4 = 18,
        Bits5 = 19,
        Bits6 = 20,
        Bits7 = 21,
        Dictionary = 22,
    }

}

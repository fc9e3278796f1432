/*
 * Declares two attributes for marking serialized members: Optional carries no data, while
 * SerializedType records a Coding value and a length that defaults to zero with the one-argument
 * constructor.
 */
using System;

namespace Serializer
{
    public class Optional : Attribute
    {
        public Optional()
        {
        }
    }

    /// <summary>
    ///  Show that field is serialized with diffrent way.
    /// </summary>
    public class SerializedType : Attribute
    {
        public Coding Type;
        public int Length;
        public SerializedType(Coding type)
        {
            Type = type;
            Length = 0;
        }

        public SerializedType(Coding type, int length)
        {
            Type = type;
            Length = length;
        }
    }
}

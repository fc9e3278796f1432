/*
 * Attribute naming the type that a dictionary value is decoded as.
 */
using System;

namespace Classes
{
    public class ObjectType : Attribute
    {
        public Type type { get; set; }

        public ObjectType(Type type)
        {
            this.type = type;
        }
    }
}

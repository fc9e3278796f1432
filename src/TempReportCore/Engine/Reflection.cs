/*
 * Reads and writes nested object properties by a dotted path such as "Settings.Name", and collects
 * the public members of an object graph that carry a given attribute. The public setValue and
 * getValue split the path into a queue of names. The private overloads then walk one property per
 * level, dequeuing a name and recursing into that property's current value. setValue converts
 * string input to the target property's type before assigning. getMembers recurses through field
 * and property values and wraps each match in a Member that can read the value later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Classes;

namespace TempReportCore.Engine
{
  public class Reflection
  {
    /// <summary>
    /// Consumes the queue in place: each matched level dequeues one name. A null parent at any
    /// level, such as a null intermediate property, ends the walk without setting anything.
    /// </summary>
    private static void setValue(object parent, Queue<string> name, object newValue)
    {
      if (parent == null)
        return;

      foreach (PropertyInfo p in parent.GetType().GetProperties())
      {
        // Names are compared exactly and case-sensitively, and the first public property with that
        // name is used.
        if (p.Name.Equals(name.Peek()))
        {
          object obj = p.GetValue(parent, null);

          name.Dequeue();

          if (name.Count == 0)
          {
            // Image properties are never written; the call returns as if it had succeeded.
            if (p.PropertyType.FullName.Equals("System.Drawing.Image"))
            {
              return;
            }

            object item = newValue;
            if (p.PropertyType.Equals(typeof(string)))
            {
              if (item != null)
              {
                // An enum written to a string property is stored as its description from the
                // Serializer, not its name.
                if (item.GetType().IsEnum)
                {
                  item = Serializer.Serializer.GetEnumDescription(item as Enum);
                }
                else
                {
                  item = item.ToString();
                }
              }
            }
            else if (p.PropertyType.Equals(typeof(DateTime?)))
            {
              if (item != null)
              {
                if (item is String)
                {
                  string s = (string)item;

                  // An empty string clears the date; other text goes to DateTime.Parse, so the
                  // accepted format follows the current culture.
                  if (s.Length == 0)
                    item = null;
                  else
                    item = DateTime.Parse(s);
                }
                else
                {
                  item = (DateTime?)item;
                }
              }
            }
            else if (p.PropertyType.Equals(typeof(bool)))
            {
              if (item != null && item is String)
              {
                // Only the exact strings "True" and "False" are mapped, and an empty string means
                // false; any other string is passed unchanged to SetValue.
                if (((string)item).Length == 0)
                  item = false;
                else if (((string)item).Equals("False"))
                  item = false;
                else if (((string)item).Equals("True"))
                  item = true;
              }
            }
            else if (p.PropertyType.Equals(typeof(int)))
            {
              if (item != null && item is String)
              {
                // Example: "" becomes 0 and "42" becomes 42; non-numeric text makes Int32.Parse
                // throw.
                if (((string)item).Length == 0)
                  item = 0;
                else 
                  item = Int32.Parse((string)item);
              }
            }
            else if (p.PropertyType.Equals(typeof(GetNodeStatusAnswer)))
            {
              // These three types are rebuilt from their string form, so newValue must be a string
              // or null here.
              item = SerializedStuct.fromString<GetNodeStatusAnswer>(((string)item));
            }
            else if (p.PropertyType.Equals(typeof(LogStatus)))
            {
              item = SerializedStuct.fromString<LogStatus>(((string)item));
            }
            else if (p.PropertyType.Equals(typeof(AlarmTasks)))
            {
              item = SerializedStuct.fromString<AlarmTasks>(((string)item));
            }

            p.SetValue(parent, item, null);
            return;
          }

          // The path has more names, so descend into this property's current value with the rest
          // of the queue.
          setValue(obj, name, newValue);
          return;
        }
      }

      // Reached when no property matches the head of the queue; that name is still queued, so it
      // appears in the message.
      throw new Exception("Unable to find property " + name.Peek() + " in class " + parent.GetType());
    }

    public static void setValue(object parent, string name, object newValue)
    {
      if (parent == null)
        return;

      // Example: "A.B.C" becomes the queue A, B, C, and each recursion walks one level.
      Queue<string> tuple = new Queue<string>(name.Split('.'));

      setValue(parent, tuple, newValue);
    }

    /// <summary>
    /// Mirrors setValue: returns null if any intermediate value is null, returns the property value
    /// once the queue is empty, and throws when a name matches no property.
    /// </summary>
    private static object getValue(object parent, Queue<string> name)
    {
      if (parent == null)
        return null;

      foreach (PropertyInfo p in parent.GetType().GetProperties())
      {
        if (p.Name.Equals(name.Peek()))
        {
          object obj = p.GetValue(parent, null);

          name.Dequeue();

          if (name.Count == 0)
            return obj;

          return getValue(obj, name);
        }
      }

      throw new Exception("Unable to find property " + name.Peek() + " in class " + parent.GetType());
    }

    /// <summary>
    /// Pairs a found member with the object it belongs to and the matching attribute instance, so
    /// getValue can read the live value later.
    /// </summary>
    public class Member
    {
      public object instance;
      public MemberInfo member;
      public object attribute;

      public object getValue()
      {
        if (member.MemberType == MemberTypes.Property)
          return ((PropertyInfo)member).GetValue(instance, null);

        if (member.MemberType == MemberTypes.Field)
          return ((FieldInfo)member).GetValue(instance);

        // Only properties and fields are handled; any other member kind throws.
        throw new Exception("Unknown type");
      }
    }

    /// <summary>
    /// Returns matches depth-first: each member of the current object is checked, then followed by
    /// the matches found inside that member's value. Null input and DateTime values give an empty
    /// list.
    /// </summary>
    public static List<Member> getMembers(object instance, Type attributeType)
    {
      if (instance == null)
        return new List<Member>();

      if (instance.GetType() == typeof(DateTime))
        return new List<Member>();

      List<Member> res = new List<Member>();

      foreach (MemberInfo member in instance.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public))
      {
        foreach (object atrtibute in member.GetCustomAttributes(true))
        {
          // The comparison is on exact type, so attributes derived from attributeType are not
          // matched.
          if (atrtibute.GetType().Equals(attributeType))
          {
            Member vector = new Member();
            vector.instance = instance;
            vector.member = member;
            vector.attribute = atrtibute;

            res.Add(vector);
          }          
        }

        // Methods and constructors are never descended into, nor are members declared by primitive
        // types or by string.
        if (member.DeclaringType.IsPrimitive 
          || member.DeclaringType.Equals(typeof(string))
          || member.MemberType == MemberTypes.Method
          || member.MemberType == MemberTypes.Constructor)
          continue;

        object obj = null;

        if (member.MemberType == MemberTypes.Property)
        {
          // A property getter that throws, including an indexer called without an index, is
          // ignored and the member is skipped.
          try
          {
            PropertyInfo prop = member as PropertyInfo;
            if (prop != null)
              obj = prop.GetValue(instance, null);
          }
          catch (Exception) { }
        }
        else if (member.MemberType == MemberTypes.Field)
          obj = (member as FieldInfo).GetValue(instance);

        // A null value has nothing to search, so recursion stops there.
        if (obj == null)
          continue;

        List<Member> children = getMembers(obj, attributeType);
        res.AddRange(children);
      }

      return res;
    }

    public static object getValue(object parent, string name)
    {
      if (parent == null)
        return null;

      Queue<string> tuple = new Queue<string>(name.Split('.'));

      return getValue(parent, tuple);
    }

  }
}

/*
 * Runs each public method marked [Test] on the types of the executing assembly, and provides
 * equality assertions that throw "Fail" on mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TempReportCore.UnitTests
{
  public class Test : Attribute
  {
    
  }

  public class UnitTestEngine
  {
    /// <summary>
    /// Tests run in the order reflection returns types and methods. A marked method that is not
    /// static or takes parameters throws when reached, after earlier tests have already run. An
    /// exception inside a test surfaces wrapped in TargetInvocationException.
    /// </summary>
    public static void startTest()
    {
      foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
      {
        foreach (MethodInfo method in type.GetMethods())
        {
          object[] attributes = method.GetCustomAttributes(typeof(TempReportCore.UnitTests.Test), false);
          foreach (object attribute in attributes)
          {
            if (!method.IsStatic)
              throw new Exception("Methods with [Test] attribute must be static!");
            if (method.GetParameters().Length != 0)
              throw new Exception("Methods with [Test] attribute must have zero parameters!");

            method.Invoke(null, null);
          }
        }
      }
    }

    /// <summary>
    /// item1 must not be null, since Equals is called on it.
    /// </summary>
    public static void AssertEquals<T>(T item1, T item2)
    {
      if (!item1.Equals(item2))
        throw new Exception("Fail");
    }

    /// <summary>
    /// Two null lists pass. Otherwise both lists must have the same count, and each element must be
    /// equal by Equals called on the first list's item.
    /// </summary>
    public static void AssertEquals<T>(List<T> array1, List<T> array2)
    {
      if (array1 == null && array2 != null)
        throw new Exception("Fail");
      if (array1 != null && array2 == null)
        throw new Exception("Fail");
      if (array1 == null)
        return;
      if (array1.Count != array2.Count)
        throw new Exception("Fail");

      for (int i = 0; i < array1.Count; i++)
      {
        if (!array1[i].Equals(array2[i]))
        {
          throw new Exception("Fail");
        }
      }
    }
  }
}

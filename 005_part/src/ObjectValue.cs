using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

#nullable enable

  /// <summary>
  /// Node holding an arbitrary object. The base size 7 matches the type code that TypeUtil maps
  /// typeof(object) to.
  /// </summary>
  internal sealed class ObjectValue : CloneableValue
  {
    /// <summary>
    /// Value held by this node.
    /// </summary>
    private object value = default(object);

    /// <summary>
    /// C'tor
    /// </summary>
    public ObjectValue()
      : base(7)
    {
    }

    public object GetValue()
    {
      return value;
    }

    public void SetValue(object value)
    {
      this.value = value;
    }

    [SpecialName]
    public override object ReadValue()
    {
      return GetValue();
    }

    [SpecialName]
    public override void WriteValue(object value)
    {
      SetValue(value);
    }

    public override CloneableValue CopyFrom(CloneableValue node)
    {
      // The base state is copied first, then the value is read through the other node's ReadValue
      // override.
      this.bag(node.bng());
      SetValue(node.ReadValue());
      return this;
    }

    public override CloneableValue Clone()
    {
      ObjectValue copy = new ObjectValue();
      // SetValue only assigns, so the clone shares the same object reference as this node.
      copy.SetValue(value);
      copy.bag(this.bng());
      return copy;
    }
  }


    /// <summary>
    /// Node that knows the .NET type of its value.
    /// </summary>
    internal abstract class TypedNode : dc
    {
      /// <summary>
      /// .net type of instance.
      /// </summary>
      private System.Type clrType = default(System.Type);

      /// <summary>
      /// Return value as a .NET object type.
      /// </summary>
      /// <returns></returns>
      public abstract object ReadValue();

      /// <summary>
      /// Load a value from an object.
      /// </summary>
      public abstract void WriteValue(object value);

      /// <summary>
      /// Test another node against this one.
      /// </summary>
      public abstract bool IsCompatible(TypedNode other);

      /// <summary>
      /// Constructor passing a size to the base node.
      /// </summary>
      public TypedNode(int size)
        : base(size)
      {
      }

      /// <summary>
      /// Returns the .net type of the object.
      /// </summary>
      public Type GetClrType()
      {
        return clrType;
      }
      public void SetClrType(Type value)
      {
        clrType = value;
      }
  }


    /// <summary>
    /// Utility methods that operate on types.
    /// </summary>
    internal static class TypeUtil
  {
    /// <summary>Reference-type base class.</summary>
    public static readonly Type ObjectType = typeof(object);
    /// <summary>Value-type base class.</summary>
    public static readonly Type ValueBaseType = typeof(ValueType);
    /// <summary>Type of all enumerations.</summary>
    public static readonly Type EnumType = typeof(Enum);
    /// <summary>Generic type base for nullable types.</summary>
    public static readonly Type NullableDefinition = typeof(Nullable<>);
    /// <summary>Type with no external meaning.</summary>
    public static readonly Type VoidType = typeof(void);
    /// <summary>
    /// Assembly that holds this class.
    /// </summary>
    public static readonly Assembly HelperAssembly = typeof(TypeUtil).Assembly;

    /// <summary>
    /// Tests if a type is a constructed nullable type.
    /// </summary>
    public static bool IsNullableType(Type type)
    {
      // The open definition Nullable<> is excluded. For example, typeof(int?) is true, while
      // typeof(Nullable<>) and typeof(int) are false.
      return type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == NullableDefinition;
    }

    /// <summary>
    /// Returns the lowest-level element type in an array.
    /// </summary>
    public static Type GetRootElementType(Type type)
    {
      Type result = type;
      //
      // Track down the root-element-type.
      //
      while (result.HasElementType)
      {
        // Array, by-ref and pointer layers are all unwrapped. For example, int*[][] gives int, and
        // int[]& gives int.
        result = result.GetElementType();
      }

      //
      // Return root-type.
      //
      return result;
    }

    /// <summary>
    /// Returns the element-type of a by-ref or pointer type, or the requested
    /// type otherwise.
    /// </summary>
    public static Type StripOneElementType(Type type)
    {
      // Only one by-ref or pointer layer is removed and arrays are left alone. For example, int**
      // gives int*, int& gives int, and int[] stays int[].
      if (type.HasElementType && !type.IsArray)
      {
        type = type.GetElementType();
      }
      return type;
    }

    /// <summary>
    /// Return a stack of the array, by-ref and pointer modifiers of a type.
    /// </summary>
    public static Stack<TypeModifier> BuildTypeModifiers(Type t)
    {
      Type type = t;
      Stack<TypeModifier> stack = new Stack<TypeModifier>();

      while (true)
      {
        // The outermost modifier is pushed first, so the innermost ends up on top.
        // ApplyTypeModifiers pops in that order to rebuild the type. For example, int[]& pushes
        // by-ref, then array.
        if (type.IsArray)
        {
          stack.Push(new TypeModifier()
          {
            Kind = 0,
            Rank = type.GetArrayRank()
          });
        }
        else if (type.IsByRef)
        {
          stack.Push(new TypeModifier()
          {
            Kind = 1
          });
        }
        else
        {
          if (!type.IsPointer)
          {
            //
            // We've reached the bottom of the type-stack.
            //
            break;
          }

          stack.Push(new TypeModifier()
          {
            Kind = 2
          });
        }

        // This stops when no array, by-ref or pointer layer is left. The bare element type is not
        // pushed.
        type = type.GetElementType();
      }

      return stack;
    }

    /// <summary>
    /// Return a stack of the modifiers at the end of a type name.
    /// </summary>
    public static Stack<TypeModifier> ParseTypeModifiers(string assemblyQualifiedName)
    {
      //
      // Split out all array/pointer indicators.
      //
      string text = assemblyQualifiedName;
      Stack<TypeModifier> stack = new Stack<TypeModifier>();

      int num;
      while (true)
      {
        // Suffixes are stripped from the end of the name, so the last modifier is pushed first.
        // This matches the stack order BuildTypeModifiers produces.
        if (text.EndsWith(bz.aah(1522310942), StringComparison.Ordinal))
        {
          stack.Push(new TypeModifier()
          {
            Kind = 1
          });

          text = text.Substring(0, text.Length - 1);

          continue;
        }

        if (text.EndsWith(bz.aah(1522310934), StringComparison.Ordinal))
        {
          stack.Push(new TypeModifier()
          {
            Kind = 2
          });

          text = text.Substring(0, text.Length - 1);

          continue;
        }

        if (text.EndsWith(bz.aah(1522310958), StringComparison.Ordinal))
        {
          stack.Push(new TypeModifier()
          {
            Kind = 0,
            Rank = 1
          });

          // This suffix is two characters long, unlike the one-character suffixes above.
          text = text.Substring(0, text.Length - 2);

          continue;
        }

        if (!text.EndsWith(bz.aah(1522310969), StringComparison.Ordinal))
        {
          break;
        }

        // Rank starts at 1 and grows by one per comma. For example, "[,,]" gives rank 3.
        int rank = 1;
        int start = -1;
        for (num = text.Length - 2; num >= 0; num--)
        {
          switch (text[num])
          {
            case ',':
              rank++;
              break;
            case '[':
              start = num;
              // Setting num to -1 ends the scan at the opening bracket. Any character other than a
              // comma or an opening bracket throws.
              num = -1;
              break;
            default:
              throw new InvalidOperationException(bz.aah(1522310960));
          }
        }
        // Reached when no opening bracket precedes the closing one.
        if (start < 0)
        {
          throw new InvalidOperationException(bz.aah(1522310990));
        }

        text = text.Substring(0, start);
        stack.Push(new TypeModifier()
        {
          Kind = 0,
          Rank = rank
        });
      }

      return stack;
    }

    /// <summary>
    /// Return a type constructed from an element-type and a stack of modifiers.
    /// </summary>
    public static Type ApplyTypeModifiers(Type elementType, Stack<TypeModifier> s)
    {
      Type type = elementType;
      while (s.Count > 0)
      {
        TypeModifier modifier = s.Pop();
        switch (modifier.Kind)
        {
          case 0:
            // Rank 1 uses MakeArrayType() so the result is a single-dimension vector.
            // MakeArrayType(1) would build a different multi-dimensional rank-1 type.
            if (modifier.Rank == 1)
            {
              type = type.MakeArrayType();
            }
            else
            {
              type = type.MakeArrayType(modifier.Rank);
            }
            break;
          case 1:
            type = type.MakeByRefType();
            break;
          case 2:
            type = type.MakePointerType();
            break;
        }
      }

      return type;
    }

    /// <summary>
    /// Return a "type-code" for a specific Type instance.
    /// </summary>
    public static int GetTypeCode(Type ctx)
    {
      //
      // See if it's a builtin Type instance.
      //
      if (TypeCodeTable.codeByType.TryGetValue(ctx, out var value))
      {
        return value;
      }

      // Arrays are checked before value types. Any array, including one of structs, gets code 5.
      if (ctx.IsArray)
      {
        return 5;
      }

      if (ctx.IsValueType)
      {
        // Enums are value types, so this test must come before the generic struct code 25.
        if (ctx.IsSubclassOf(EnumType))
        {
          //
          // Enum type.
          //
          return 10;
        }

        // Nullable<T> is reported as 0 rather than as a struct.
        if (IsNullableType(ctx))
        {
          //
          // Nullable<T> type.
          //
          return 0;
        }

        //
        // Struct type.
        //
        return 25;
      }
      //
      // Reference type.
      //
      return 16;
    }

    /// <summary>
    /// Nested class so the table is loaded lazily.
    /// </summary>
    private static class TypeCodeTable
    {
      /// <summary>
      /// Map between types and their type code.
      /// </summary>
      public static readonly Dictionary<Type, int> codeByType = new Dictionary<Type, int>
{
{ typeof(object), 7},
{ typeof(byte), 23},
{ typeof(sbyte), 18},
{ typeof(short), 20},
{ typeof(int), 15},
{ typeof(long), 26},
{ typeof(ushort), 9},
{ typeof(uint), 21},
{ typeof(ulong), 17},
{ typeof(IntPtr), 22},
{ typeof(UIntPtr), 14},
{ typeof(float), 24},
{typeof(double), 11},
{ typeof(bool), 19},
{typeof(char), 4},
{ typeof(string), 2}
};
        }
  }

  /// <summary>
  /// Debug output that is only compiled into debug builds.
  /// </summary>
  internal sealed class DebugLog
  {
    /// <summary>
    /// C'tor.
    /// </summary>
    public DebugLog()
    {
    }

    /// <summary>
    /// Only available in a debug-build.
    /// </summary>
    /// <param name="message"></param>
    [Conditional("DEBUG")]
    public static void WriteDebug(string message)
    {
    }
  }


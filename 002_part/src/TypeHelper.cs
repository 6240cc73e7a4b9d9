/*
 * Reflection helpers that take apart and rebuild the array, pointer and by-ref wrappers around a
 * type, and map a type to an integer code. GetTypeModifiers reads the wrappers off a Type, and
 * ParseTypeModifiers reads them off the end of a type name. Both leave the innermost wrapper on
 * top of the stack, so ApplyTypeModifiers can pop the wrappers and rebuild them onto a base type
 * in the right order.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Indirection kinds used in TypeModifier.Kind throughout: 0 is a pointer, 1 is an array, 2 is
/// a by-ref.
/// </summary>
internal static class TypeHelper
{
    public static readonly Type ObjectType = typeof(object);
    public static readonly Type ValueTypeType = typeof(ValueType);
    public static readonly Type EnumType = typeof(Enum);
    public static readonly Type NullableType = typeof(Nullable<>);
    public static readonly Type VoidType = typeof(void);

    public static readonly System.Reflection.Assembly ThisAssembly = typeof(TypeHelper).Assembly;

    /// <summary>
    /// Requires a constructed generic, so the open Nullable&lt;&gt; definition itself yields false.
    /// </summary>
    public static bool IsNullableType(Type type)
    {
        return type.IsGenericType && !type.IsGenericTypeDefinition
            && type.GetGenericTypeDefinition() == NullableType;
    }

    public static Type GetInnermostElementType(Type type)
    {
        while (type.HasElementType)
        {
            type = type.GetElementType();
        }
        return type;
    }

    /// <summary>
    /// Strips one pointer or by-ref level but keeps arrays whole, unlike GetInnermostElementType,
    /// which peels every level.
    /// </summary>
    public static Type UnwrapElementType(Type type)
    {
        if (type.HasElementType && !type.IsArray)
            type = type.GetElementType();
        return type;
    }

    /// <summary>
    /// Walks from the outside in: for int[]* the pointer is pushed first and the array second, so
    /// the array is popped first.
    /// </summary>
    public static Stack<TypeModifier> GetTypeModifiers(Type type)
    {
        Stack<TypeModifier> stack = new Stack<TypeModifier>();
        Type t = type;
        while (true)
        {
            if (t.IsArray)
            {
                stack.Push(new TypeModifier { Kind = 1, Rank = t.GetArrayRank() });
            }
            else if (t.IsByRef)
            {
                stack.Push(new TypeModifier { Kind = 2 });
            }
            else if (t.IsPointer)
            {
                stack.Push(new TypeModifier { Kind = 0 });
            }
            else
            {
                break;
            }
            t = t.GetElementType();
        }
        return stack;
    }

    public static Stack<TypeModifier> ParseTypeModifiers(string str)
    {
        string t = str;
        int i;
        Stack<TypeModifier> stack = new Stack<TypeModifier>();
        while (true)
        {
            // Suffixes are peeled from the right, so "int[]*" pushes the pointer and then the
            // array, giving the same stack that GetTypeModifiers builds for that type.
            if (t.EndsWith("&", StringComparison.Ordinal))
            {
                stack.Push(new TypeModifier { Kind = 2 });
                t = t.Substring(0, t.Length - 1);
            }
            else if (t.EndsWith("*", StringComparison.Ordinal))
            {
                stack.Push(new TypeModifier { Kind = 0 });
                t = t.Substring(0, t.Length - 1);
            }
            else if (t.EndsWith("[]", StringComparison.Ordinal))
            {
                stack.Push(new TypeModifier { Kind = 1, Rank = 1 });
                t = t.Substring(0, t.Length - 2);
            }
            else if (t.EndsWith("]", StringComparison.Ordinal))
            {
                // For a multi-rank suffix, the scan runs leftward from just before the closing
                // bracket and counts commas, so "int[,,]" gives rank 3 and leaves "int". Any other
                // character, as in "int[5]", throws, and a missing '[' is reported after the scan.
                int cnt = 1;
                int openInd = -1;
                for (i = t.Length - 2; i >= 0; i--)
                {
                    if (t[i] == ',')
                    {
                        cnt++;
                    }
                    else if (t[i] == '[')
                    {
                        openInd = i;
                        i = -1;
                    }
                    else
                    {
                        throw new InvalidOperationException("malformed string");
                    }
                }
                if (openInd < 0)
                {
                    throw new InvalidOperationException("Indexing error in string");
                }
                t = t.Substring(0, openInd);
                stack.Push(new TypeModifier { Kind = 1, Rank = cnt });
            }
            else
            {
                break;
            }
        }
        return stack;
    }

    public static Type ApplyTypeModifiers(Type type, Stack<TypeModifier> stack)
    {
        Type t = type;
        while (stack.Count > 0)
        {
            TypeModifier ind = stack.Pop();
            switch (ind.Kind)
            {
                case 1:
                    // Rank 1 uses MakeArrayType() because MakeArrayType(1) yields a
                    // multidimensional rank-1 array type, which differs from an ordinary
                    // one-dimensional array.
                    if (ind.Rank == 1)
                    {
                        t = t.MakeArrayType();
                    }
                    else
                    {
                        t = t.MakeArrayType(ind.Rank);
                    }
                    break;
                case 2:
                    t = t.MakeByRefType();
                    break;
                case 0:
                    t = t.MakePointerType();
                    break;
            }
        }
        return t;
    }

    public static int GetTypeCode(Type type)
    {
        int cde;
        // Exact table hits come first, so the listed primitives, string and object get their fixed
        // codes before the general rules apply.
        if (TypeCodeTable.CodeByType.TryGetValue(type, out cde))
            return cde;

        if (type.IsArray)
            return 1;

        // Enums are tested before Nullable, and any other struct falls to 5. Reference types,
        // pointers and by-refs are not value types, so they get 16.
        if (type.IsValueType)
        {
            if (type.IsSubclassOf(TypeHelper.EnumType))
                return 10;

            if (TypeHelper.IsNullableType(type))
                return 6;

            return 5;
        }

        return 16;
    }

    static class TypeCodeTable
    {
        public static readonly Dictionary<Type, int> CodeByType = new Dictionary<Type, int>
        {
            {typeof(object), 26},
            {typeof(byte), 25},
            {typeof(sbyte), 22},
            {typeof(short), 8},
            {typeof(int), 20},
            {typeof(long), 11},
            {typeof(ushort), 14},
            {typeof(uint), 7},
            {typeof(ulong), 12},
            {typeof(IntPtr), 2},
            {typeof(UIntPtr), 21},
            {typeof(float), 19},
            {typeof(double), 15},
            {typeof(bool), 9},
            {typeof(char), 18},
            {typeof(string), 13},
        };
    }

}

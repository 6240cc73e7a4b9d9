/*
 * Reflection helpers that take type modifiers apart and put them back together. GetRankStack reads
 * array, by-ref and pointer layers from a Type, and ParseRankStack reads them from the end of a
 * type name; both push the outermost layer first, so the innermost ends up on top. ApplyRankStack
 * pops that stack onto a base type, rebuilding the original from its root element type.
 * GetTypeCode maps a type to an integer kind code, checking a fixed table before the general
 * categories.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal static class TypeHelper
{
    public static readonly Type ObjectType = typeof(object);
    public static readonly Type ValueTypeType = typeof(ValueType);
    public static readonly Type EnumType = typeof(Enum);
    public static readonly Type NullableType = typeof(Nullable<>);
    public static readonly Type VoidType = typeof(void);
    public static readonly Assembly CoreAssembly = typeof(TypeHelper).Assembly;

    public static bool IsNullableType(Type type)
    {
        // Only closed forms such as int? match; typeof(Nullable<>) itself returns false.
        return type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == NullableType;
    }

    public static Type GetRootElementType(Type type)
    {
        // Peels every layer, so int*[] gives int.
        while (type.HasElementType)
        {
            type = type.GetElementType();
        }
        return type;
    }

    public static Type GetElementOrSelf(Type type)
    {
        // Removes one by-ref or pointer layer but keeps arrays: int[]& gives int[], and int[]
        // stays int[].
        if (type.HasElementType && !type.IsArray)
        {
            type = type.GetElementType();
        }
        return type;
    }

    public static Stack<RankInfo> GetRankStack(Type type)
    {
        Stack<RankInfo> stack = new Stack<RankInfo>();
        Type current = type;
        while (true)
        {
            if (current.IsArray)
            {
                // For int[]&, the by-ref entry is pushed, then a rank-1 array entry, and int ends
                // the loop, which leaves the array entry on top.
                stack.Push(new RankInfo { Kind = 1, Rank = current.GetArrayRank() });
            }
            else if (current.IsByRef)
            {
                stack.Push(new RankInfo { Kind = 2 });
            }
            else if (current.IsPointer)
            {
                stack.Push(new RankInfo { Kind = 0 });
            }
            else
            {
                break;
            }
            current = current.GetElementType();
        }
        return stack;
    }

    public static Stack<RankInfo> ParseRankStack(string typeName)
    {
        string current = typeName;
        Stack<RankInfo> stack = new Stack<RankInfo>();
        while (true)
        {
            // The name is consumed from its end, one suffix per pass, so the pushes follow the
            // same outermost-first order as GetRankStack.
            if (current.EndsWith(StringDecoder.Decode(-814974137), StringComparison.Ordinal))
            {
                stack.Push(new RankInfo { Kind = 2 });
                current = current.Substring(0, current.Length - 1);
            }
            else if (current.EndsWith(StringDecoder.Decode(-814974145), StringComparison.Ordinal))
            {
                stack.Push(new RankInfo { Kind = 0 });
                current = current.Substring(0, current.Length - 1);
            }
            else if (current.EndsWith(StringDecoder.Decode(-814974153), StringComparison.Ordinal))
            {
                stack.Push(new RankInfo { Kind = 1, Rank = 1 });
                current = current.Substring(0, current.Length - 2);
            }
            else if (current.EndsWith(StringDecoder.Decode(-814974162), StringComparison.Ordinal))
            {
                int rank = 1;
                int start = -1;
                // The last character is not examined. Each comma before it adds one to the rank
                // and the first '[' ends the scan, so '[' ',' ',' plus a final character gives
                // rank 3.
                for (int i = current.Length - 2; i >= 0; i--)
                {
                    switch (current[i])
                    {
                        case ',':
                            rank++;
                            break;
                        case '[':
                            start = i;
                            // Setting i to -1 ends the loop once the decrement runs.
                            i = -1;
                            break;
                        default:
                            throw new InvalidOperationException(StringDecoder.Decode(-814974175));
                    }
                }
                // Reaching the start of the name without a '[' leaves start at -1.
                if (start < 0)
                {
                    throw new InvalidOperationException(StringDecoder.Decode(-814974185));
                }
                current = current.Substring(0, start);
                stack.Push(new RankInfo { Kind = 1, Rank = rank });
            }
            else
            {
                break;
            }
        }
        return stack;
    }

    public static Type ApplyRankStack(Type type, Stack<RankInfo> stack)
    {
        Type result = type;
        while (stack.Count > 0)
        {
            // Entries are popped innermost first; for the int[]& stack above and base int, this
            // gives int[] and then int[]&. The passed stack is left empty.
            RankInfo info = stack.Pop();
            switch (info.Kind)
            {
                case 1:
                    if (info.Rank == 1)
                    {
                        // Rank 1 uses the parameterless form because MakeArrayType(1) builds a
                        // multidimensional rank-1 array type rather than T[].
                        result = result.MakeArrayType();
                    }
                    else
                    {
                        result = result.MakeArrayType(info.Rank);
                    }
                    break;
                case 2:
                    result = result.MakeByRefType();
                    break;
                // Kinds other than 0, 1 and 2 leave the type unchanged.
                case 0:
                    result = result.MakePointerType();
                    break;
            }
        }
        return result;
    }

    public static int GetTypeCode(Type type)
    {
        int code;
        if (PrimitiveTypeMap.TypeCodes.TryGetValue(type, out code))
        {
            return code;
        }
        // This is reached only for types not in the table, so string and object keep their table
        // codes; int[] gives 0, DayOfWeek 2, int? 5, DateTime 10 and Uri 11.
        if (type.IsArray)
        {
            return 0;
        }
        if (type.IsValueType)
        {
            if (type.IsSubclassOf(EnumType))
            {
                return 2;
            }
            if (IsNullableType(type))
            {
                return 5;
            }
            return 10;
        }
        return 11;
    }

    private static class PrimitiveTypeMap
    {
        public static readonly Dictionary<Type, int> TypeCodes = new Dictionary<Type, int>
        {
            { typeof(object), 17 },
            { typeof(byte), 12 },
            { typeof(sbyte), 20 },
            { typeof(short), 16 },
            { typeof(int), 7 },
            { typeof(long), 22 },
            { typeof(ushort), 26 },
            { typeof(uint), 19 },
            { typeof(ulong), 25 },
            { typeof(IntPtr), 15 },
            { typeof(UIntPtr), 6 },
            { typeof(float), 24 },
            { typeof(double), 8 },
            { typeof(bool), 14 },
            { typeof(char), 3 },
            { typeof(string), 9 }
        };
    }
}

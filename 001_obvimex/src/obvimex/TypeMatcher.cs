/*
 * Decides whether two types have the same shape. It strips matching by-ref, pointer and array
 * wrappers in turn, then compares generic definitions and their arguments recursively. The score
 * measures depth of agreement: identical types give 1, and a generic type gives 1 plus the scores
 * of the arguments that match.
 */
using Pelvonor.Database;
using System;
namespace obvimex
{
    static class TypeMatcher
    {
    public static bool MatchTypes(Type first, Type second, out int score)
    {
        score = 0;
// Two nulls also match here, with score 1; a single null fails on the next line.
if( first == second) {score = 1;return true;}
if( first == null || second == null ) {return false;}
// By-ref, pointer and array wrappers must appear on both sides. Each one is stripped, and the
// score is whatever the element types earn, with no point added for the wrapper.
if( first.IsByRef )
{
if( !second.IsByRef )
{ return false;
}first = first.GetElementType();
second = second.GetElementType();
if(MatchTypes(first,second,out score))
{
return true;
}return false;}
if(second.IsByRef)
{return false;}
if( first.IsPointer)
{
if( !second.IsPointer)
{ return false;
}first = first.GetElementType();
second = second.GetElementType();
if(MatchTypes(first,second,out score))
{
return true;
}return false;}
if(second.IsPointer)
{return false;}
// Arrays also need equal rank, so int[] against int[,] fails.
if( first.IsArray )
{
if( !second.IsArray )
{
return false;
}if(first.GetArrayRank()!=second.GetArrayRank())
{return false;}
first = first.GetElementType();
second = second.GetElementType();
if(MatchTypes(first,second,out score))
{
return true;
}return false;}
if(second.IsArray)
{return false;}
if( first.IsGenericType != second.IsGenericType )
{
return false;}
// Open and closed forms of one generic share a definition, so List<int> against List<T> reaches
// the argument loop: int against T fails and adds 0, and the final step makes the score 1.
if( first.IsGenericType )
{
Type firstDefinition = (first.IsGenericTypeDefinition ? first : first.GetGenericTypeDefinition());
Type secondDefinition = (second.IsGenericTypeDefinition ? second : second.GetGenericTypeDefinition());
if(firstDefinition != secondDefinition )
{return false;}
Type[] firstArguments = first.GetGenericArguments();
Type[] secondArguments = second.GetGenericArguments();
if( firstArguments.Length != secondArguments.Length )
{
return false;
}for( int index = 0; index < firstArguments.Length; index++ )
{
int argumentScore;
// An argument mismatch adds nothing but does not fail the match. Example: Dictionary<string,int>
// against Dictionary<string,long> scores 1 for string, 0 for int against long, then 1 at the end,
// for a total of 2.
if (MatchTypes(firstArguments[index], secondArguments[index], out argumentScore))
{
score += argumentScore;
}
}
}else
if( first != second)
{
return false;
}
score += 1;
return true;    }}}

/// <summary>
/// Both methods pass the name as the single argument to an invoker from ResourceLoader, run it
/// against the resource stream and cast the result to string.
/// </summary>
internal sealed class StringResolver
{
	public static string ResolveName(string name)
	{
		object[] arguments = new object[1] { name };
		return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), "", arguments);
	}

	public static string ResolveLabel(string name)
	{
		object[] arguments = new object[1] { name };
		return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), "", arguments);
	}
}

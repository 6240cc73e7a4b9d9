using System;
using System.Reflection;

/// <summary>
/// Runs a page action on the business services. The action names the class and the public
/// method, as in "LedgerService.GetAccountLedgerPage"; the data is the method's request (other
/// parameters get their default). The call runs in a database session opened for it.
/// </summary>
internal sealed class CacheKey
{
    private readonly string action;
    private readonly string data;

    public CacheKey(string act, string data, string token)
    {
        this.action = act;
        this.data = data;
    }

    public string Format()
    {
        int dot = action.LastIndexOf('.');
        Type type = dot > 0 ? typeof(CacheKey).Assembly.GetType(action.Substring(0, dot)) : null;
        MethodInfo method = type == null ? null : type.GetMethod(action.Substring(dot + 1), BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        if (method == null)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, action);
        }

        ParameterInfo[] parameters = method.GetParameters();
        object[] args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++)
        {
            args[i] = i == 0 ? data : (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null);
        }

        string error;
        if (!DatabaseContext.OpenConnection(out error))
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }
        try
        {
            object instance = method.IsStatic ? null : Activator.CreateInstance(type);
            return Convert.ToString(method.Invoke(instance, args));
        }
        catch (TargetInvocationException ex)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, ex.InnerException.Message);
        }
        finally
        {
            DatabaseContext.CloseConnection();
        }
    }
}

using System.Reflection;

namespace Taldenix.Tests.Remote;

/// <summary>
/// A stand-in for a host or parent-plugin contract that is not in the build: each named member
/// answers with the given function; any other member completes with a fake of an interface or its type's default.
/// </summary>
public class RemoteFake : DispatchProxy
{
    private readonly Dictionary<string, Func<object?[], object?>> answers = new(StringComparer.Ordinal);

    public static T Of<T>(params (string Member, Func<object?[], object?> Answer)[] answers) where T : class
    {
        var proxy = Create<T, RemoteFake>();
        foreach (var (member, answer) in answers) ((RemoteFake)(object)proxy).answers[member] = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (answers.TryGetValue(method!.Name, out var answer)) return answer(args ?? []);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type == typeof(ValueTask)) return ValueTask.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, [Default(type.GetGenericArguments()[0])]);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ValueTask<>))
            return type.GetConstructor([type.GetGenericArguments()[0]])!.Invoke([Default(type.GetGenericArguments()[0])]);
        return Default(type);
    }

    internal static object? Default(Type type) =>
        type.IsInterface ? typeof(RemoteFake).GetMethod(nameof(Of))!.MakeGenericMethod(type).Invoke(null, [Array.Empty<(string, Func<object?[], object?>)>()])
        : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
}

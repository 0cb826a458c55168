/*
 * Computes which plugin assemblies the externally accessible API of the roots exposes. It walks
 * assemblies breadth-first and, for each public or protected-reachable type, queues every type
 * appearing in its signatures and attributes. Each such type's assembly is queued in turn, so the
 * closure grows until no new plugin assembly appears; assemblies rejected by isPluginAssembly are
 * neither walked nor returned. One types set spans the whole walk, so each type is expanded once.
 * Two different Assembly instances with one simple name abort with FileLoadException.
 */
using System.Collections.Immutable;
using System.Reflection;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Collects the exact public signature surface of an isolated plugin.</summary>
internal static class PluginExportClosure
{
    /// <summary>
    /// Includes NonPublic so protected and protected internal members are returned too, and the
    /// filters below then drop the rest. DeclaredOnly leaves inherited members to their declaring
    /// type's own pass.
    /// </summary>
    private const BindingFlags Public = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    internal static ImmutableArray<Assembly> Collect(
        IEnumerable<Assembly> roots,
        Func<Assembly, bool> isPluginAssembly,
        CancellationToken cancellationToken = default)
    {
        var pending = new Queue<Assembly>(roots);
        var assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        var types = new HashSet<Type>();
        while (pending.TryDequeue(out var assembly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isPluginAssembly(assembly)) continue;
            var name = assembly.GetName().Name!;
            // The same instance seen again is a no-op; a different instance under the same
            // case-insensitive name means two generations of one assembly are reachable.
            if (assemblies.TryGetValue(name, out var existing))
            {
                if (ReferenceEquals(existing, assembly)) continue;
                throw new FileLoadException("Public API signatures contain conflicting assembly generations: " + name + ".");
            }
            assemblies.Add(name, assembly);
            // Forwarded types send the walk on to the assembly that now defines them.
            foreach (var forwarded in assembly.GetForwardedTypes()) Enqueue(forwarded);
            foreach (var type in assembly.GetTypes().Where(PluginExportClosure.Accessible))
            {
                cancellationToken.ThrowIfCancellationRequested();
                Enqueue(type);
                Enqueue(type.BaseType);
                foreach (var interfaceType in type.GetInterfaces()) Enqueue(interfaceType);
                AddAttributes(type.GetCustomAttributesData());
                foreach (var field in type.GetFields(Public).Where(static field => field.IsPublic || field.IsFamily || field.IsFamilyOrAssembly))
                {
                    Enqueue(field.FieldType);
                    foreach (var modifier in field.GetRequiredCustomModifiers().Concat(field.GetOptionalCustomModifiers())) Enqueue(modifier);
                    AddAttributes(field.GetCustomAttributesData());
                }
                // Property and event accessors are among these methods, so property and delegate
                // types are reached through accessor signatures; the property and event loops
                // below only add attributes.
                foreach (var method in type.GetMethods(Public).Cast<MethodBase>().Concat(type.GetConstructors(Public)).Where(PluginExportClosure.AccessibleMethod))
                {
                    AddAttributes(method.GetCustomAttributesData());
                    foreach (var parameter in method.GetParameters()) AddParameter(parameter);
                    if (method is MethodInfo returningMethod)
                    {
                        AddParameter(returningMethod.ReturnParameter);
                        foreach (var generic in returningMethod.GetGenericArguments()) Enqueue(generic);
                    }
                }
                foreach (var property in type.GetProperties(Public).Where(static property => property.GetAccessors(true).Any(AccessibleMethod)))
                {
                    AddAttributes(property.GetCustomAttributesData());
                }
                foreach (var declaredEvent in type.GetEvents(Public).Where(static @event =>
                    @event.AddMethod is { } add && AccessibleMethod(add)
                    || @event.RemoveMethod is { } remove && AccessibleMethod(remove)))
                {
                    AddAttributes(declaredEvent.GetCustomAttributesData());
                }
            }
        }
        // Ordinal name order makes the result independent of discovery order.
        return assemblies.OrderBy(static pair => pair.Key, StringComparer.Ordinal).Select(static pair => pair.Value).ToImmutableArray();

        // Reduces arrays, pointers and by-refs to their element type and function pointers to
        // their parts, then queues the type's assembly. Generic parameters have no assembly to
        // queue and only contribute constraints and attributes. For List<Foo>, the assembly of
        // List is queued and Foo is expanded the same way.
        void Enqueue(Type? type)
        {
            if (type is null || !types.Add(type)) return;
            if (type.HasElementType)
            {
                Enqueue(type.GetElementType());
                return;
            }
            if (type.IsFunctionPointer)
            {
                Enqueue(type.GetFunctionPointerReturnType());
                foreach (var parameter in type.GetFunctionPointerParameterTypes()) Enqueue(parameter);
                foreach (var convention in type.GetFunctionPointerCallingConventions()) Enqueue(convention);
                return;
            }
            if (type.IsGenericParameter)
            {
                foreach (var constraint in type.GetGenericParameterConstraints()) Enqueue(constraint);
                AddAttributes(type.GetCustomAttributesData());
                return;
            }
            pending.Enqueue(type.Assembly);
            if (type.IsGenericType) foreach (var argument in type.GetGenericArguments()) Enqueue(argument);
        }

        void AddParameter(ParameterInfo parameter)
        {
            Enqueue(parameter.ParameterType);
            foreach (var modifier in parameter.GetRequiredCustomModifiers().Concat(parameter.GetOptionalCustomModifiers())) Enqueue(modifier);
            AddAttributes(parameter.GetCustomAttributesData());
        }

        void AddAttributes(IEnumerable<CustomAttributeData> attributes)
        {
            foreach (var data in attributes)
            {
                Enqueue(data.AttributeType);
                foreach (var argument in data.ConstructorArguments) AddArgument(argument);
                foreach (var argument in data.NamedArguments) AddArgument(argument.TypedValue);
            }
        }

        // Attribute arguments can hold Type values or arrays of further arguments, e.g.
        // typeof(Foo) or new[] { typeof(A), typeof(B) }; both are followed recursively.
        void AddArgument(CustomAttributeTypedArgument argument)
        {
            Enqueue(argument.ArgumentType);
            if (argument.Value is Type type) Enqueue(type);
            if (argument.Value is IEnumerable<CustomAttributeTypedArgument> values)
                foreach (var value in values) AddArgument(value);
        }
    }

    /// <summary>
    /// A nested type counts only if it and every enclosing type are reachable from outside the
    /// assembly, so internal and private protected types are excluded.
    /// </summary>
    private static bool Accessible(Type type)
        => !type.IsNested
            ? type.IsPublic
            : (type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamORAssem) && Accessible(type.DeclaringType!);

    /// <summary>
    /// Counts public, protected and protected internal methods; private, internal and private
    /// protected ones are excluded.
    /// </summary>
    private static bool AccessibleMethod(MethodBase method)
        => method.IsPublic || method.IsFamily || method.IsFamilyOrAssembly;
}

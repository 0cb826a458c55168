/*
 * Runs when an extension's load context is released and removes what Avalonia still holds of it.
 * First it drops the asset caches of each named assembly and clears the grid scratch array. Then,
 * under the property registry's lock, it collects every type the context owns, including generic
 * types built over owned arguments, and passes them to the registry's unregister call. It then
 * strips owned entries from the registry's private tables and detaches owned observers from the
 * properties that remain. Routed events are handled the same way outside the lock. If no observer
 * list was found anywhere, it throws, because the reflected layout did not match.
 */
using System.Reflection;
using System.Runtime.Loader;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Removes a released extension's Avalonia property metadata, routed events and asset
/// caches. Besides the registry's unregister operation, the registry's private tables
/// are edited through reflection, and observers owned by the extension are detached.
/// </summary>
public sealed class AvaloniaUICleanup : IUICleanup
{
    /// <summary>
    /// These are names of private members read by reflection. If any lookup fails, Field or the
    /// explicit checks below throw MissingFieldException instead of skipping that member.
    /// </summary>
    private const string PropertyTable = "_properties";
    private const string Locker = "_unregisteringLocker";
    private const string RoutedEventTable = "_registeredRoutedEvents";
    private const string Observers = "_observers";
    private const string MetadataCache = "_metadataCache";
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public
        | BindingFlags.NonPublic;
    /// <summary>
    /// Sets how deep Belongs follows fields. At depth 8 an object's own type and delegate are still
    /// checked, but its fields are not walked, and it is not recorded as clear.
    /// </summary>
    private const int ObserverDepth = 8;
    /// <summary>
    /// This is read once. It is null when Grid has no such field, in which case the scratch
    /// clearing in Forget is skipped.
    /// </summary>
    private static readonly LocalDataStoreSlot? GridScratch = (LocalDataStoreSlot?)typeof(Avalonia.Controls.Grid)
        .GetField("s_tempDefinitionsDataSlot", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
    private static readonly string[] TypeTables = ["_registered", "_attached", "_direct"];
    private static readonly string[] ListCaches = ["_registeredCache", "_attachedCache",
        "_directCache", "_inheritedCache"];

    /// <inheritdoc />
    public async ValueTask ReleaseAsync(AssemblyLoadContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Forget touches UI-thread state, so it runs on the dispatcher at Background priority, and
        // the token can cancel the queued call.
        await Dispatcher.UIThread.InvokeAsync(() => Forget(context),
            DispatcherPriority.Background, cancellationToken);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Forget(AssemblyLoadContext context)
    {
        // Assemblies whose name is null are skipped, because the asset cache is keyed by name.
        foreach (var assembly in context.Assemblies)
            if (assembly.GetName().Name is { } name)
                AssetLoader.InvalidateAssemblyCache(name);
        // The grids of a thread share one scratch array of their rows and columns, which any grid may
        // keep, and whose upper half no grid clears: an extension's rows and columns stay in it.
        if (GridScratch is { } slot && (Thread.GetData(slot) as WeakReference)?.Target is Array scratch)
            Array.Clear(scratch);

        var registry = AvaloniaPropertyRegistry.Instance;
        var owned = new HashSet<Type>();
        // The set is seeded with every type that could be loaded. Generic constructions found in
        // the tables are added below.
        foreach (var type in context.Assemblies.SelectMany(TypesOf))
            owned.Add(type);

        // Counts the observer lists found, whether or not anything was removed. A count of zero
        // means none was found.
        var routedCount = 0;
        // Observers share their targets, so each object found not to belong is kept with the least
        // depth it was walked from, and is not walked again from there or deeper.
        var clear = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        // Every read and edit of the registry's tables below happens while this lock is held.
        lock (Field(registry, Locker))
        {
            foreach (var byType in TypeTables)
            {
                var table = (System.Collections.IDictionary)Field(registry, byType);
                // Table keys can be closed generics such as List<T> of an extension type, whose
                // own assembly is not in the context. Owned catches these through their arguments.
                owned.UnionWith(table.Keys.Cast<Type>().Where(Owned));
                foreach (System.Collections.IDictionary byId in table.Values)
                    owned.UnionWith(byId.Values.Cast<AvaloniaProperty>().Select(p => p.OwnerType)
                        .Where(Owned));
            }
            owned.UnionWith(((System.Collections.IDictionary)Field(registry, PropertyTable)).Values
                .Cast<AvaloniaProperty>().Select(p => p.OwnerType).Where(Owned));
            // Each property caches the metadata it found for every type it was read on, such as a
            // PanelTabs<TPluginView>, which no table of the registry names.
            owned.UnionWith(((System.Collections.IDictionary)Field(registry, PropertyTable)).Values
                .Cast<AvaloniaProperty>().SelectMany(p => ((System.Collections.IDictionary)(typeof(AvaloniaProperty)
                    .GetField(MetadataCache, Instance)?.GetValue(p) ?? throw new MissingFieldException(nameof(AvaloniaProperty), MetadataCache)))
                    .Keys.Cast<Type>()).Where(Owned));

            // The set must be complete before this call. A false result aborts before any table is
            // edited by hand.
            if (!registry.UnregisterByModule(owned))
                throw new InvalidOperationException(
                    "Avalonia could not unregister the plugin's types.");

            foreach (var byType in TypeTables)
            {
                var table = (System.Collections.IDictionary)Field(registry, byType);
                // The keys are copied first, because removing entries while enumerating the live
                // key collection would invalidate the enumerator.
                foreach (var type in table.Keys.Cast<Type>().Where(Owned).ToList())
                    table.Remove(type);
                foreach (System.Collections.IDictionary byId in table.Values)
                    RemoveOwned(byId, Owned);
            }
            RemoveOwned((System.Collections.IDictionary)Field(registry, PropertyTable), Owned);
            // These caches are cleared entirely rather than filtered, so no cached list keeps a
            // removed property.
            foreach (var cacheName in ListCaches)
                ((System.Collections.IDictionary)Field(registry, cacheName)).Clear();

            // Observers held by properties that the host keeps may still point into the extension,
            // so they are detached as well. Reading a field runs its type's static constructor,
            // which may register more properties, so the walk goes over a snapshot.
            foreach (var property in ((System.Collections.IDictionary)Field(registry, PropertyTable))
                .Values.Cast<AvaloniaProperty>().ToList())
                routedCount += RemoveObservers(property, Owned);
        }

        // The routed event registry is edited without the property lock, but the missing-field
        // rule is the same.
        var routedRegistryField = typeof(RoutedEventRegistry).GetField(RoutedEventTable, Instance)
            ?? throw new MissingFieldException(typeof(RoutedEventRegistry).FullName, RoutedEventTable);
        var routed = (System.Collections.IDictionary)
            (routedRegistryField.GetValue(RoutedEventRegistry.Instance)
                ?? throw new MissingFieldException(typeof(RoutedEventRegistry).FullName,
                    RoutedEventTable));
        foreach (var type in routed.Keys.Cast<Type>().Where(Owned).ToList())
            routed.Remove(type);
        foreach (var events in routed.Values.Cast<System.Collections.IList>().ToList())
            for (var index = events.Count - 1; index >= 0; index--)
            {
                var routedEvent = (RoutedEvent)events[index]!;
                if (Owned(routedEvent.OwnerType)) events.RemoveAt(index);
                else routedCount += RemoveObservers(routedEvent, Owned);
            }

        if (routedCount == 0)
            throw new MissingFieldException("Avalonia property subject", Observers);

        // The check is recursive. For example, Dictionary<string, List<T>> with T from the context
        // is owned through its nested argument.
        bool Owned(Type? type)
            => type is not null
                && (AssemblyLoadContext.GetLoadContext(type.Assembly) == context
                    || (type.IsGenericType && type.GetGenericArguments().Any(Owned)));

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException loaded)
            { return loaded.Types.OfType<Type>(); }
        }

        static void RemoveOwned(System.Collections.IDictionary byId, Func<Type, bool> owns)
        {
            // The keys are copied before removal, for the same reason as in the table loop above.
            foreach (var key in byId.Keys.Cast<object>().ToList())
                if (byId[key] is AvaloniaProperty property && owns(property.OwnerType))
                    byId.Remove(key);
        }

        int RemoveObservers(object owner, Func<Type, bool> owns)
        {
            var removed = 0;
            // DeclaredOnly on each type in the chain reaches private fields of base classes, which
            // a single GetFields call would miss.
            for (var type = owner.GetType(); type is not null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | Instance))
                {
                    if (field.FieldType.IsValueType) continue;
                    var sink = field.GetValue(owner);
                    if (sink is null
                        || FindField(sink.GetType(), Observers)?.GetValue(sink)
                            is not System.Collections.IList observers) continue;
                    removed++; // Even empty ownership implies the observer topology is intact.
                    for (var index = observers.Count - 1; index >= 0; index--)
                        if (Belongs(observers[index]!, owns, 0)) observers.RemoveAt(index);
                }
            return removed;
        }

        bool Belongs(object value, Func<Type, bool> owns, int depth)
        {
            // A clear result recorded at this depth or shallower proves no match within the
            // remaining depth.
            if (clear.TryGetValue(value, out var walked) && walked <= depth) return false;
            if (owns(value.GetType())) return true;
            // A delegate belongs if its method is declared on an owned type, or if its target
            // belongs within the depth limit.
            if (value is Delegate { Method: { } method } delegated
                && (owns(method.DeclaringType!)
                    || (delegated.Target is { } target && Belongs(target, owns, depth + 1))))
                return true;
            if (depth >= ObserverDepth) return false;
            for (var type = value.GetType(); type is not null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | Instance))
                {
                    // Value-type and string fields are not walked.
                    if (field.FieldType.IsValueType || field.FieldType == typeof(string))
                        continue;
                    if (field.GetValue(value) is { } sink && Belongs(sink, owns, depth + 1))
                        return true;
                }
            // The object is recorded only after a full walk of its fields found nothing owned.
            clear[value] = depth;
            return false;
        }
    }

    private static FieldInfo? FindField(Type type, string name)
    {
        // The search starts at the most derived type, so a field declared there wins over a base
        // field with the same name.
        for (var current = type; current is not null; current = current.BaseType)
            if (current.GetField(name, BindingFlags.DeclaredOnly | Instance) is { } field)
                return field;
        return null;
    }

    private static object Field(AvaloniaPropertyRegistry registry, string name)
    {
        // Throws MissingFieldException naming the registry type when the field is absent or its
        // value is null.
        return (typeof(AvaloniaPropertyRegistry).GetField(name, Instance)?.GetValue(registry)
            ?? throw new MissingFieldException(typeof(AvaloniaPropertyRegistry).FullName, name));
    }
}

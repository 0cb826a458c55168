/*
 * Copies session row objects to and from their transcript DTO types by matching public properties
 * by name. The row and DTO types are paired once, at type initialisation, by naming convention.
 * Each direction of a pair gets its own compiled copier, built on first use and cached for all
 * later calls. Mismatched property types go through a fixed set of column conversions. Any
 * unsupported pair of types fails when its copier is first built, not on each copy.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

internal static class SessionRowWire
{
  /// <summary>
  /// Cache keyed by (source type, target type), so each direction of a row/DTO pair is compiled
  /// once and reused.
  /// </summary>
  private static readonly ConcurrentDictionary<(Type From, Type To), Func<object, object>> Copiers = [];
  /// <summary>
  /// Pairs each TranscriptRowDto subclass with the type in SessionRow's namespace and assembly
  /// whose name is the DTO's name minus "Dto". For example, a DTO named XDto pairs with the row
  /// type X. DTOs with no such row type are dropped.
  /// </summary>
  private static readonly Dictionary<Type, Type> DtoOfRow = typeof(TranscriptRowDto).Assembly
    .GetTypes()
    .Where(type => type.IsSubclassOf(typeof(TranscriptRowDto)))
    .Select(type => (Dto: type, Row: typeof(SessionRow).Assembly.GetType(
      typeof(SessionRow).Namespace + "." + type.Name[..^"Dto".Length])))
    .Where(pair => pair.Row is not null)
    .ToDictionary(pair => pair.Row!, pair => pair.Dto);
  /// <summary>
  /// Reverse map of DtoOfRow, used when turning wire DTOs back into rows.
  /// </summary>
  private static readonly Dictionary<Type, Type> RowOfDto = DtoOfRow.ToDictionary(pair => pair.Value, pair => pair.Key);

  /// <summary>
  /// The row's runtime type must have a paired DTO, or the dictionary lookup throws.
  /// </summary>
  internal static TranscriptRowDto ToDto(object row) => (TranscriptRowDto)Copier(row.GetType(), DtoOfRow[row.GetType()])(row);
  internal static TDto ToDto<TDto>(object row) where TDto : TranscriptRowDto => (TDto)ToDto(row);
  /// <summary>
  /// An unpaired DTO fails here with a named error. Callers that may meet such DTOs check HasRow
  /// first.
  /// </summary>
  internal static object FromDto(TranscriptRowDto dto) => Copier(
    dto.GetType(),
    RowOfDto.GetValueOrDefault(dto.GetType()) ?? throw new InvalidOperationException(dto.GetType().Name + " has no session row type."))(dto);
  internal static TRow FromDto<TRow>(TranscriptRowDto dto) => (TRow)FromDto(dto);
  internal static bool HasRow(TranscriptRowDto dto) => RowOfDto.ContainsKey(dto.GetType());

  /// <summary>
  /// Builds and compiles `new To { P = convert(from.P), ... }` over object-typed input.
  /// Expression.New requires the target type to have a parameterless constructor.
  /// </summary>
  private static Func<object, object> Copier(Type from, Type to) => Copiers.GetOrAdd((from, to), key =>
  {
    var input = Expression.Parameter(typeof(object), "input");
    var source = Expression.Convert(input, key.From);
    var bindings = new List<MemberBinding>();
    // Target properties with no setter, or with no readable source property of the same name, are
    // left at whatever the constructor assigns.
    foreach (var property in key.To.GetProperties(BindingFlags.Public | BindingFlags.Instance))
    {
      if (!property.CanWrite)
        continue;
      var sourceProperty = key.From.GetProperty(property.Name);
      if (sourceProperty is null || !sourceProperty.CanRead)
        continue;
      var value = Convert(Expression.Property(source, sourceProperty), property.PropertyType);
      // Convert returns null for list-typed sources, so those properties are not copied and keep
      // their constructor value.
      if (value is not null)
        bindings.Add(Expression.Bind(property, value));
    }
    var body = Expression.Convert(Expression.MemberInit(Expression.New(key.To), bindings), typeof(object));
    return Expression.Lambda<Func<object, object>>(body, input).Compile();
  });

  /// <summary>
  /// Produces an expression converting a source column to the target property type, null meaning
  /// "skip this property". Any other pairing throws.
  /// </summary>
  private static Expression? Convert(Expression value, Type target)
  {
    var source = value.Type;
    if (source == target)
      return value;
    // Nullable wrappers are unwrapped only to recognise enum/int pairs, so `Kind?` to `int?` is
    // handled by a plain cast.
    var sourceEnum = Nullable.GetUnderlyingType(source) ?? source;
    var targetEnum = Nullable.GetUnderlyingType(target) ?? target;
    if ((sourceEnum.IsEnum && targetEnum == typeof(int)) || (targetEnum.IsEnum && sourceEnum == typeof(int)))
      return Expression.Convert(value, target);
    // Only the UTC instant is kept. For example, 10:00 +02:00 is stored as the UtcTicks of 08:00
    // UTC.
    if (source == typeof(DateTimeOffset) && target == typeof(long))
      return Expression.Property(value, nameof(DateTimeOffset.UtcTicks));
    // Ticks are read back with a zero offset, so the 10:00 +02:00 example returns as 08:00 +00:00.
    if (source == typeof(long) && target == typeof(DateTimeOffset))
      return Expression.New(typeof(DateTimeOffset).GetConstructor([typeof(long), typeof(TimeSpan)])!, value, Expression.Constant(TimeSpan.Zero));
    // Model selections travel as JSON text.
    if (source == typeof(ModelSelection) && target == typeof(string))
      return Expression.Call(typeof(SessionRowWire).GetMethod(nameof(WriteSelection), BindingFlags.NonPublic | BindingFlags.Static)!, value);
    if (source == typeof(string) && target == typeof(ModelSelection))
      return Expression.Call(typeof(SessionRowWire).GetMethod(nameof(ReadSelection), BindingFlags.NonPublic | BindingFlags.Static)!, value);
    if (source.IsGenericType && source.GetGenericTypeDefinition() == typeof(List<>))
      return null;
    throw new InvalidOperationException($"No session column conversion from {source.Name} to {target.Name}.");
  }

  /// <summary>
  /// A null selection passes through. A non-null one is validated before serialising, so an invalid
  /// selection is never turned into column text.
  /// </summary>
  private static string? WriteSelection(ModelSelection? selection)
  {
    if (selection is null)
      return null;
    ModelSelectionRules.Validate(selection);
    return JsonSerializer.Serialize(selection);
  }

  /// <summary>
  /// The selection is validated after deserialising, so a stored value that fails the rules is
  /// rejected on read.
  /// </summary>
  private static ModelSelection? ReadSelection(string? json)
  {
    if (json is null)
      return null;
    var selection = JsonSerializer.Deserialize<ModelSelection>(json);
    ModelSelectionRules.Validate(selection);
    return selection;
  }
}

using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service.Sessions;

// Property-copy mapping between each persistence row entity and its contract DTO. Copying is a
// compiled LINQ expression cached per (source, destination) pair: EntityOfDto is derived from
// the contract assembly's own TranscriptRowDto subclasses (each entity is the type of the same
// name, without the "Dto" suffix, in the storage namespace), and DtoOfEntity is its reverse.
//
// ASSUMING: every property present on both sides of a pair is meant to be copied unchanged.
internal static class RowMap
{
	private static readonly ConcurrentDictionary<(Type From, Type To), Func<object, object>>
		Copiers = new();

	/// <summary>
	/// This runs once, when the class first initialises. A DTO subclass with no matching entity
	/// makes throwOnError raise there, so the class fails to load instead of failing per call.
	/// "ChatRowDto" maps to "ChatRow" in SessionRow's namespace.
	/// </summary>
	private static readonly IReadOnlyDictionary<Type, Type> EntityOfDto =
		typeof(TranscriptRowDto).Assembly.GetTypes()
			.Where(type => type.IsSubclassOf(typeof(TranscriptRowDto)))
			.ToDictionary(
				type => type,
				type => typeof(SessionRow).Assembly.GetType(
					typeof(SessionRow).Namespace + "."
					+ type.Name[..^"Dto".Length],
					throwOnError: true)!);

	/// <summary>
	/// This assumes each entity name comes from exactly one DTO. A duplicate value would throw
	/// here.
	/// </summary>
	private static readonly IReadOnlyDictionary<Type, Type> DtoOfEntity =
		EntityOfDto.ToDictionary(pair => pair.Value, pair => pair.Key);

	// Maps a concrete DTO type to its persistence entity type.
	internal static Type EntityType(Type dtoType) => EntityOfDto[dtoType];

	// Typed read mapping: infers the row's concrete DTO type from the entity before copying, so
	// the caller supplies only the supertype it wants instead of the exact subtype.
	internal static TDto Dto<TDto>(object entity) where TDto : TranscriptRowDto =>
		(TDto)Dto(entity);

	// Untyped form of the read path, for a row whose kind is chosen at runtime.
	internal static TranscriptRowDto Dto(object entity)
	{
		// An entity type that has no DTO throws KeyNotFoundException.
		Type dtoType = DtoType(entity.GetType());
		return (TranscriptRowDto)Copier(entity.GetType(), dtoType)(entity);
	}

	// Array form of Dto<TDto>(object), used where every element shares one static DTO type.
	internal static TDto[] Dtos<TDto>(IEnumerable<object> entities) where TDto : TranscriptRowDto =>
		entities.Select(Dto<TDto>).ToArray();

	// Untyped write mapping: the destination entity type is inferred from the DTO's concrete
	// type, so the caller restates nothing.
	internal static object Entity(TranscriptRowDto dto) =>
		Copier(dto.GetType(), EntityType(dto.GetType()))(dto);

	// Typed form of the write mapping for a caller that names the entity type it expects.
	internal static TEntity Entity<TEntity>(TranscriptRowDto dto) =>
		(TEntity)Entity(dto);

	// Copies every public property of the source onto the writable property of the same name on
	// the existing destination, leaving destination-only members untouched.
	internal static void Assign(object entity, TranscriptRowDto dto)
	{
		foreach (PropertyInfo source in dto.GetType()
			.GetProperties(BindingFlags.Public | BindingFlags.Instance))
		{
			// GetProperty throws AmbiguousMatchException on a name that is declared twice, for
			// example one hidden with "new".
			PropertyInfo? target = entity.GetType().GetProperty(source.Name);
			if (target is not null && target.CanWrite)
			{
				// This copies values without converting them, so the target type must accept the
				// source value.
				target.SetValue(entity, source.GetValue(dto));
			}
		}
	}

	private static Type DtoType(Type entity) => DtoOfEntity[entity];

	/// <summary>
	/// GetOrAdd can run the factory more than once for the same pair under contention. Only one
	/// compiled delegate is kept, so every caller still copies the same way.
	/// </summary>
	private static Func<object, object> Copier(Type from, Type to) => Copiers.GetOrAdd((from, to),
		key =>
		{
			ParameterExpression input = Expression.Parameter(typeof(object), "input");
			UnaryExpression source = Expression.Convert(input, key.From);
			MemberBinding[] bindings = key.To.GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(target => target.CanWrite && key.From.GetProperty(target.Name) is not null)
				.Select(target => (MemberBinding)Expression.Bind(target,
					Expression.Property(source, key.From.GetProperty(target.Name)!)))
				.ToArray();
			// Builds "new To { P = ((From)input).P, ... }" once per pair. Expression.New needs a
			// public parameterless constructor on the destination. A same-named property with an
			// incompatible type makes Bind throw when the pair is first used.
			return Expression.Lambda<Func<object, object>>(
				Expression.MemberInit(Expression.New(key.To), bindings), input).Compile();
		});
}

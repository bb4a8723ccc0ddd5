namespace Galvaza.Shared.Database;

/// <summary>
/// Base entity for persisted models.
/// </summary>
public abstract class EntityBase
{
	/// <summary>
	/// Unique identifier for the entity.
	/// </summary>
	public Guid Id { get; private set; } = Guid.NewGuid();

	/// <summary>
	/// Set to the UTC time when the object is built; EF Core can overwrite it through the setter
	/// when loading.
	/// </summary>
	private DateTimeOffset _created = DateTimeOffset.UtcNow;

	protected EntityBase()
	{
	}

	protected EntityBase(Guid id)
	{
		// An empty Guid is rejected so that an explicit ID can never collide with the default
		// value.
		if (id == Guid.Empty)
		{
			throw new ArgumentException("Entity IDs cannot be empty.", nameof(id));
		}

		Id = id;
	}

	/// <summary>
	/// UTC creation time for the entity.
	/// </summary>
	public DateTimeOffset Created
	{
		get => _created;
		// Any offset is converted to UTC on assignment, so the stored value always has a zero
		// offset.
		set => _created = value.ToUniversalTime();
	}
}

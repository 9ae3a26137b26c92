namespace BrateTor.Sim;

/// <summary>A row that an <see cref="IdTable{T}"/> keys by its 16-bit id.</summary>
public interface IHasId
{
    ushort Id { get; }
}

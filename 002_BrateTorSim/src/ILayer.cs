namespace BrateTor.Sim;

/// <summary>
/// A per-tile field seen without its value type: what the map's layer list, the save file and
/// the state hash read, by name and as raw bytes.
/// </summary>
public interface ILayer
{
    string Name { get; }
    void ClearDirty();
    byte[] ToBytes();
    void LoadBytes(ReadOnlySpan<byte> bytes);
}

using System.Text.Json;

namespace PelroDex.Rating;

/// <summary>
/// Keeps <see cref="RatingStateData"/> in rating-state.json in the data directory. A missing file
/// is a fresh state; a file that cannot be read or parsed gives a state marked Unreadable.
/// </summary>
public sealed class RatingStateStore
{
    private static readonly object Gate = new();
    private readonly string _path;

    public RatingStateStore(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "rating-state.json");
    }

    public RatingStateData Read()
    {
        lock (Gate)
        {
            if (!File.Exists(_path))
                return new RatingStateData();
            try
            {
                return JsonSerializer.Deserialize<RatingStateData>(File.ReadAllText(_path)) ?? new RatingStateData { Unreadable = true };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return new RatingStateData { Unreadable = true };
            }
        }
    }

    /// <summary>Reads, changes and saves the state in one step; returns the saved state.</summary>
    public RatingStateData Update(Action<RatingStateData> change)
    {
        lock (Gate)
        {
            RatingStateData state = Read();
            change(state);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, _path, overwrite: true);
            return state;
        }
    }
}

/*
 * Declares two plain data carriers: a record giving one screen's index, name, primary flag and
 * rectangle on the virtual desktop, and an input event whose properties are read and written under
 * one- or two-letter JSON keys through System.Text.Json attributes.
 */
namespace SoltaTia.Platform;

/// <summary>Egy képernyő: indexe, neve és a virtuális asztalon elfoglalt téglalapja.</summary>
public sealed record MonitorInfo(int Index, string Name, int X, int Y, int Width, int Height, bool Primary);

/// <summary>Egy bemeneti esemény rövid JSON-kulcsokkal.</summary>
public sealed class InputEvent
{
    /// <summary>
    /// K starts as an empty string, so an event deserialized from JSON without a "k" key still has
    /// a non-null kind.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("k")] public string K { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("x")] public int X { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("y")] public int Y { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("b")] public int B { get; set; }
    /// <summary>
    /// D carries the pressed-or-released flag and stays false when the key is absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("d")] public bool D { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("dx")] public int Dx { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("dy")] public int Dy { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("c")] public string? C { get; set; } // fizikai billentyűnév (k:"key": A, W, ControlLeft…)
    [System.Text.Json.Serialization.JsonPropertyName("text")] public string? Text { get; set; }
}

namespace WelvaNex;

// One flag in a recorded frame
public struct FlagSnap
{
    public int Id;
    public string Country;
    public bool Pole;
    /// <summary>
    /// Packed state of Net.Floats entries, as written by Flag.Pack.
    /// </summary>
    public float[] P;
}

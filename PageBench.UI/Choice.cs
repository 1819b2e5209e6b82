namespace PageBench.UI;

/// <summary>Dropdown item: something to show and what it stands for.</summary>
internal sealed record Choice<T>(string Text, T Value)
{
    /// <summary>
    /// Dropdowns display ToString, so this returns Text rather than the record dump.
    /// </summary>
    public override string ToString() => Text;
}

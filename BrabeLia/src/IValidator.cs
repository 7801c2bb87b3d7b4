namespace BrabeLia
{
    /// <summary>
    /// A rule for one value.
    /// </summary>
    public interface IValidator
    {
        string Value { get; }

        bool IsValid();
    }
}

namespace BrabeLia
{
    /// <summary>
    /// A form field, or a group of fields, checked by its validators.
    /// </summary>
    public interface IFieldValidator
    {
        bool IsValid();

        void MarkInvalid();
    }
}

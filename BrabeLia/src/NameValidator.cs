using System.Linq;

namespace BrabeLia
{
    /// <summary>
    /// Validates a name string.
    /// </summary>
    public class NameValidator : ValidatorBase, IValidator
    {
        /// <summary>
        /// Initializes a new name validator.
        /// </summary>
        /// <param name="value">Value to be validated.</param>
        public NameValidator(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Determines whether or not the validator's <see cref="ValidatorBase.Value"/> is validated.
        /// </summary>
        public bool IsValid()
        {
            // remove any whitespace from the name. 
            // there can't be a name with just whitespace.

            var trimmed = Value.Trim().Replace(" ", string.Empty);
            // A letter is required, so "-" or "42" fails while "J" or "O'Neil" passes; digits and
            // punctuation are otherwise allowed.
            return (trimmed.Length >= 1 && trimmed.Any(ch => char.IsLetter(ch)));
        }
    }
}

using System;

namespace BrabeLia
{
    /// <summary>
    /// Validates password strength.
    /// </summary>
    public class PasswordValidator : ValidatorBase, IValidator
    {
        /// <summary>
        /// Initializes a new password validator.
        /// </summary>
        /// <param name="value">Value to be validated.</param>
        public PasswordValidator(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Determines whether or not the validator's <see cref="ValidatorBase.Value"/> is validated.
        /// </summary>
        public bool IsValid()
        {
            // Spaces anywhere are dropped before counting, so "a b" passes with 2 characters and "
            // a " fails with 1.
            var trimmed = Value.Trim().Replace(" ", string.Empty);
            return trimmed.Length >= 2;
        }
    }
}

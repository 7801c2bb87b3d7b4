using System.Text.RegularExpressions;

namespace BrabeLia
{
    /// <summary>
    /// Validates email addresses.
    /// </summary>
    public class EmailValidator : ValidatorBase, IValidator
    {
        /// <summary>
        /// Local part is word characters and the listed symbols, split by single dots. Domain ends
        /// in a 2 to 4 letter label, or is four dotted groups of 1 to 3 digits.
        /// </summary>
        private readonly string _regexPattern;

        /// <summary>
        /// Initializes a new email validator.
        /// </summary>
        /// <param name="value">Value to be validated.</param>
        public EmailValidator(string value)
        {
            Value = value;

            // https://stackoverflow.com/questions/2293262/c-sharp-regular-expression-to-validate-email-address
            _regexPattern = @"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\-\w]+\.)+[a-zA-Z]{2,4})|(([0-9]{1,3}\.){3}[0-9]{1,3}))$";
        }

        /// <summary>
        /// Determines whether or not the validator's <see cref="ValidatorBase.Value"/> is validated.
        /// </summary>
        public bool IsValid()
        {
            var regex = new Regex(_regexPattern);
            return regex.IsMatch(Value);
        }
    }
}

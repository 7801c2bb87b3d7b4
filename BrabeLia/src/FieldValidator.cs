/*
 * Wraps one form field. The validation type picks a validator for the value given at construction,
 * IsValid and GetMessage judge that value, and MarkInvalid or MarkValid pass a message to the
 * handlers the caller supplied. The value is fixed once built, so a changed field needs a new
 * FieldValidator.
 */
namespace BrabeLia
{
    /// <summary>
    /// Validates a single input field with a validator chosen by its type.
    /// </summary>
    public class FieldValidator : IFieldValidator
    {
        public delegate void FieldValidationHandler(string message);

        public enum ValidationTypes
        {
            Email = 0,
            Password = 1,
            FName = 2,
            LName = 3,
        }

        private string _friendlyName;
        private string _value;
        private IValidator _validator;
        private bool _required = true;

        public event FieldValidationHandler OnInvalidation;

        public event FieldValidationHandler OnReset;

        public FieldValidator(string friendlyName, string value, ValidationTypes validationType, bool required = true, FieldValidationHandler invalidation = null, FieldValidationHandler reset = null)
        {
            _friendlyName = friendlyName;
            _value = value;
            _required = required;
            OnInvalidation += invalidation;
            OnReset += reset;

            // FName and LName both use NameValidator, built over the same value kept in _value.
            switch (validationType)
            {
                case ValidationTypes.Email:
                    _validator = new EmailValidator(_value);
                    break;
                case ValidationTypes.FName:
                    _validator = new NameValidator(_value);
                    break;
                case ValidationTypes.LName:
                    _validator = new NameValidator(_value);
                    break;
                case ValidationTypes.Password:
                    _validator = new PasswordValidator(_value);
                    break;
            }
        }

        /// <summary>
        /// The checks run in order: a valid value gives null first. A required email of "  " fails
        /// the pattern and is blank, so it gets Field_Missing, while "ab" gets Invalid_Generic.
        /// </summary>
        public string GetMessage()
        {
            if (IsValid())
            {
                return null;
            }
            else if (_required && IsMissing())
            {
                return string.Format(ContentStrings.Field_Missing, _friendlyName);
            }
            else
            {
                return string.Format(ContentStrings.Invalid_Generic, _friendlyName);
            }
        }

        private bool IsMissing()
        {
            return _value == null || _value.Trim().Length == 0;
        }

        public bool IsValid()
        {
            // An optional blank or null field passes here without reaching the validator, whose
            // checks call Trim or match on the value.
            if (!_required && (_value == null || _value.Trim().Length == 0))
            {
                return true;
            }

            return _validator.IsValid();
        }

        public void MarkInvalid()
        {
            if (OnInvalidation != null)
            {
                OnInvalidation(GetMessage());
            }
        }

        public void MarkValid()
        {
            if (OnReset != null)
            {
                // Reset handlers receive an empty string rather than a message.
                OnReset("");
            }
        }
    }
}

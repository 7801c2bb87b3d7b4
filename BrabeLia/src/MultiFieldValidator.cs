/*
 * Validates a list of string values of one kind as a group and reports the result through events.
 * The constructor builds one validator per value from the chosen validation type. IsValid checks
 * the non-blank values through those validators, and GetMessage turns a failed check into a
 * formatted message that uses the friendly name. MarkInvalid and MarkValid raise the invalidation
 * or reset events, so callers decide when to notify.
 */
using System.Collections.Generic;
using System.Windows;

namespace BrabeLia
{
    public class MultiFieldValidator : IFieldValidator
    {
        public delegate void FieldValidationHandler(string message);

        public event FieldValidationHandler OnInvalidation;
        public event FieldValidationHandler OnReset;

        private string _friendlyName;
        private List<string> _values;
        private List<IValidator> _validators;

        private bool _required = true;

        public MultiFieldValidator(
            string friendlyName,
            List<string> values,
            FieldValidator.ValidationTypes validationType,
            bool required = true,
            FieldValidationHandler invalidation = null, 
            FieldValidationHandler reset = null)
        {
            _friendlyName = friendlyName;
            _values = values;
            _required = required;
            // Passing null for a handler leaves the event without subscribers, which is why
            // MarkInvalid and MarkValid test for null before raising it.
            OnInvalidation += invalidation;
            OnReset += reset;
            _validators = new List<IValidator>();

            // One validator is created per value, in order. A validation type not listed in the
            // switch adds none, so IsValid then finds no values and returns false.
            foreach(var v in _values)
            {
                switch (validationType)
                {
                    case FieldValidator.ValidationTypes.Email:
                        _validators.Add(new EmailValidator(v));
                        break;
                    case FieldValidator.ValidationTypes.FName:
                        _validators.Add(new NameValidator(v));
                        break;
                    // Last names use the same NameValidator as first names.
                    case FieldValidator.ValidationTypes.LName:
                        _validators.Add(new NameValidator(v));
                        break;
                    case FieldValidator.ValidationTypes.Password:
                        _validators.Add(new PasswordValidator(v));
                        break;
                }
            }
        }

        /// <summary>
        /// Returns null if valid, otherwise returns a message describing
        /// why the fields are invalid.
        /// </summary>
        public string GetMessage()
        {

            if (IsValid())
                return null;

            if (_required && IsMissing())
                return string.Format(ContentStrings.Field_Missing, _friendlyName);

            return string.Format(ContentStrings.Invalid_Generic, _friendlyName);
        }

        private bool IsMissing()
        {
            return true;
        }

        public bool IsValid()
        {
            // Counts the non-blank values. Null or blank entries are skipped rather than failed,
            // but at least one must be present whatever _required is set to. For example, values
            // "", " " and one passing value give a count of 1 and true, while all-blank values
            // give 0 and false.
            var count = 0;

            foreach (var v in _validators)
            {
                if (v.Value != null && v.Value.Trim().Length > 0)
                    count++;

                if (v.Value == null || v.Value.Trim().Length == 0)
                    continue;

                // Any non-blank value that fails its validator makes the whole group invalid at
                // once.
                if (!v.IsValid())
                    return false;
            }

            if (count == 0)
                return false;

            return true;
        }

        public void MarkInvalid()
        {
            // The message comes from GetMessage, which runs IsValid again.
            if (OnInvalidation != null)
                OnInvalidation(GetMessage());
        }

        public void MarkValid()
        {
            // Reset handlers receive an empty string, not null.
            if (OnReset != null)
                OnReset("");
        }
    }
}

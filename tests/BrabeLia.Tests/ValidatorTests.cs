using System.Collections.Generic;
using BrabeLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeLia.Tests
{
    /// <summary>
    /// The login form's field rules, as LoginView builds them.
    /// </summary>
    public class ValidatorTests
    {
        private static string MessageOf(FieldValidator field)
        {
            string message = null;
            // The handler keeps the message raised by MarkInvalid. If nothing is raised it stays
            // null.
            field.OnInvalidation += m => message = m;
            field.MarkInvalid();
            return message;
        }

        [Fact]
        public void RequiredEmptyFieldIsMissingAndABadOneIsInvalid()
        {
            // A value of spaces counts as empty, so a required field gets the "required" message
            // rather than "not valid".
            var empty = new FieldValidator("Email", "  ", FieldValidator.ValidationTypes.Email, true);
            Assert.False(empty.IsValid());
            Assert.Equal("Email is required.", MessageOf(empty));

            var bad = new FieldValidator("Email", "pat@", FieldValidator.ValidationTypes.Email, true);
            Assert.False(bad.IsValid());
            Assert.Equal("Email is not valid.", MessageOf(bad));

            // An empty value passes when the field is not required.
            Assert.True(new FieldValidator("Email", "", FieldValidator.ValidationTypes.Email, false).IsValid());
        }

        [Fact]
        public void EmailNameAndPasswordRules()
        {
            Assert.True(new FieldValidator("Email", "pat.parent@example.com", FieldValidator.ValidationTypes.Email).IsValid());
            Assert.False(new FieldValidator("Email", "pat parent@example.com", FieldValidator.ValidationTypes.Email).IsValid());
            // Names allow an apostrophe but not digits.
            Assert.True(new FieldValidator("First", "O'Neil", FieldValidator.ValidationTypes.FName).IsValid());
            Assert.False(new FieldValidator("Last", "42", FieldValidator.ValidationTypes.LName).IsValid());
            // Passwords may hold inner spaces but may not start or end with one.
            Assert.True(new FieldValidator("Password", "a b", FieldValidator.ValidationTypes.Password).IsValid());
            Assert.False(new FieldValidator("Password", " a ", FieldValidator.ValidationTypes.Password).IsValid());
        }

        [Fact]
        public void MultiFieldNeedsOneFilledEntryAndChecksEveryFilledOne()
        {
            var blanks = new List<string> { "", " " };
            // A list of only blanks fails whatever the last argument is.
            Assert.False(new MultiFieldValidator("Emails", blanks, FieldValidator.ValidationTypes.Email, false).IsValid());
            Assert.False(new MultiFieldValidator("Emails", blanks, FieldValidator.ValidationTypes.Email, true).IsValid());

            var mixed = new List<string> { "pat@example.com", "" };
            // Blank entries are skipped, but every filled entry must pass.
            Assert.True(new MultiFieldValidator("Emails", mixed, FieldValidator.ValidationTypes.Email, true).IsValid());
            mixed.Add("not-an-email");
            Assert.False(new MultiFieldValidator("Emails", mixed, FieldValidator.ValidationTypes.Email, true).IsValid());

            var optional = new List<string> { "pat@example.com", null, " " };
            // A null entry is skipped like a blank one.
            Assert.True(new MultiFieldValidator("Emails", optional, FieldValidator.ValidationTypes.Email, false).IsValid());
        }
    }
}

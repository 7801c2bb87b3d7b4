namespace BrabeLia
{
    /// <summary>
    /// Messages shown to the user. Field_Missing and Invalid_Generic take the field's friendly name.
    /// </summary>
    public static class ContentStrings
    {
        public const string ProgramAlreadyRunning = "BrabeLia is already running.";
        public const string CorrectFields = "Please correct the highlighted fields.";
        public const string InvalidEmailOrPassword = "Invalid email or password.";
        public const string Field_Missing = "{0} is required.";
        public const string Invalid_Generic = "{0} is not valid.";
    }
}

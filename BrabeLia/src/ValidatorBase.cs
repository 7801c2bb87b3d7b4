namespace BrabeLia
{
    /// <summary>
    /// Base class for validators holding the value to be validated.
    /// </summary>
    public class ValidatorBase
    {
        /// <summary>
        /// Set once by each validator's constructor and read back by its IsValid.
        /// </summary>
        private string _value;

        /// <summary>
        /// Value to be validated.
        /// </summary>
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}

namespace Galsavan
{
    /// <summary>
    /// A prescription field that failed validation, named by its German description.
    /// </summary>
    public class InvalidField
    {
        public InvalidField(string description, bool requieredForSubstituteProcedure = false)
        {
            Description = description;
            RequieredForSubstituteProcedure = requieredForSubstituteProcedure;
        }

        public string Description { get; set; }

        /// <summary>
        /// True when the field must be valid even under the substitute procedure.
        /// </summary>
        public bool RequieredForSubstituteProcedure { get; set; }

        public override string ToString()
        {
            return Description;
        }
    }
}

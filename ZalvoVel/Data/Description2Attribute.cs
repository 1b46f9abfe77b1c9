using System;

namespace ZalvoVel.Data
{
    /// <summary>
    /// A second, alternative description text of an enum value (read by GetDescription2).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class Description2Attribute : Attribute
    {
        public Description2Attribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}

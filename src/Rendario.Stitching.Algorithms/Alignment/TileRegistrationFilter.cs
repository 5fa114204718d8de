namespace Rendario.Stitching.Algorithms.Alignment
{
    /// <summary>
    /// Filter to determine whether or not to analyze a given registrations
    /// </summary>
    public enum TileRegistrationFilter
    {
        /// <summary>
        /// The analyze all registrations.  regardless of the BlendMask validity flag
        /// </summary>
        AllRegistrations,
        /// <summary>
        /// Analyze only valid registrations.  those with a BlendMask validity flag of True
        /// </summary>
        ValidRegistrationsOnly,
        /// <summary>
        /// Analyze only invalid registrations.  those with a BlendMask validity flag of false (includes registrations who's validaty is not set (NULL) )
        /// </summary>
        InvalidRegistrationsOnly
    }
}

namespace RangeDesk.Authorization.Policies
{
    // Centralized policy name constants for range-level access
    public static class RangePolicies
    {
        /// <summary>
        /// The policy is looked up by this string, so any change must match wherever the policy is
        /// registered.
        /// </summary>
        public const string CanManageRange = "CanManageRange";
    }
}

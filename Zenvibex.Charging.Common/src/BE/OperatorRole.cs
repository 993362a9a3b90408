namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Starts at 1, so a default zero value names no role.
    /// </summary>
    public enum OperatorRole
    {
         Administrator = 1,
        Operator,
        EVUser,
        Anonymous,
        Everyone,
        Installer,
        Service,
        Technician,
        ReadOnly,

        // Other names for the members above.
        Admin = Administrator
    }
}

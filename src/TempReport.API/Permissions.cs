using System;

namespace TempReport.API
{
    /// <summary>
    /// Access rights of a domain or a password on a logger (sent as Integer2)
    /// </summary>
    [Flags]
    public enum Permissions
    {
        NONE = 0,
        OWNER = 1,
        ALL = 0xFFFF,
    }
}

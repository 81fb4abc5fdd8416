/*
 * Declares PermissionAction, naming four kinds of change to a permission: add, remove, update, or
 * none.
 */
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Permissions;

namespace MOCommunicator
{
    public enum PermissionAction
    {
        Add,
        Remove,
        Update,
        NoChange
    }
}

using System.Collections.Generic;

namespace MOCommunicator
{
    // One permission of a drive item, as OneDriveOperations.GetFilePermissions reads it.
    public class PermissionModel
    {
        public string Id { get; set; }
        /// <summary>
        /// Role names granted by this permission, one string per role.
        /// </summary>
        public List<string> Roles { get; set; }
        public string UserId { get; set; }
        public bool IsInherited { get; set; }
    }
}
